/* Stand-in de kernel32.dll hors Windows (Mono) : AllocConsole et FreeConsole
   réussissent sans rien faire, le programme tourne déjà dans son terminal. */

int AllocConsole(void)
{
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
