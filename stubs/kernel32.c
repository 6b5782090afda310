/* Stand-in for Windows' kernel32.dll under Mono: no Windows module is loaded here, so every
   lookup answers NULL. */
void *GetModuleHandle(const void *moduleName)
{
    return 0;
}
