namespace F.Security.Cryptography
{
    public enum CryptoAction
    {
        Undefined,
        Encrypt,
        Decrypt
    }

    public enum SecureDataMode
    {
        Undefined,
        Password,
        CertStore,
        CertFile
    }

    public enum EncryptedTreeMode
    {
        Write,
        Read
    }

    public enum Hash
    {
        MD5,
        SHA1,
        SHA256,
        SHA512,
        RIPEMD160
    }

    public enum OutputMode
    {
        Undefined,
        Normal,
        CryptName,
        Compressed,
    }
}
