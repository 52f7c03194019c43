namespace F.Security.IO
{
    public enum SecureEraseMode
    {
        Undefined,
        None,
        Rand,
        RandRand,
        RandZeroOneRand,
        Rand7
    }
}
