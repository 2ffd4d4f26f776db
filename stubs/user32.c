/* Stand-in for Windows' user32.dll, built into libuser32.so beside AldeNor.exe so that
   Mono finds it: the two calls the launcher makes to drag its borderless window do nothing. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
