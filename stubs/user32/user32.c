/*
 * Stand-in for Windows' user32.dll as the program calls it. RegisterWindowMessage hands every
 * process the same id in 0xC000-0xFFFF for the same string (a hash of it); PostMessage returns
 * TRUE, since no other window can be reached here.
 */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 2166136261u;

    while (*name != 0)
        hash = (hash ^ (unsigned char)*name++) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

int PostMessage(int window, unsigned int message, int wParam, int lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 1;
}
