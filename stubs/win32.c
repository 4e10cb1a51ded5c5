/* Stand-in for the Windows functions that Main calls to hide its console window:
   kernel32.dll's GetConsoleWindow and user32.dll's ShowWindow. Here there is no console
   window: the first answers null, the second false. Built as user32.dll beside
   ClientWorker.exe and preloaded by stubs/clientworker (see README.md). */
void *GetConsoleWindow(void) { return 0; }

int ShowWindow(void *window, int command) { return 0; }
