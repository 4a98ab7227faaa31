/* Stand-in for the Windows window manager (user32.dll) under Mono: the launcher calls these four
   names; here they do nothing and return 0. Built by src/Launcher.csproj into libuser32.so. */
int ReleaseCapture(void) { return 0; }
void *SendMessage(void *h, int msg, void *w, void *l) { return 0; }
void *SendMessageW(void *h, int msg, void *w, void *l) { return 0; }
int FlashWindowEx(void *info) { return 0; }
void *WindowFromPoint(long long pt) { return 0; }
