/* Stand-in for the two Windows host functions that src/Program.cs imports, for Linux only:
   built by src/UUCCS_Updater.csproj as kernel32.dll.so and user32.dll.so beside the program.
   There is no console window to hide here. */
void *GetConsoleWindow(void) { return 0; }

int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
