/* Stand-in for the Windows console calls (kernel32 GetConsoleWindow and AllocConsole, user32
   ShowWindow): the terminal the program was started from is its console window. */
#include <stdint.h>
#include <unistd.h>

/* A console window exists when standard input is a terminal. */
intptr_t GetConsoleWindow(void) { return isatty(STDIN_FILENO) ? 1 : 0; }

/* No new console can be made here. */
int AllocConsole(void) { return 0; }

/* The terminal stays as it is. */
int ShowWindow(intptr_t window, int command) { (void)window; (void)command; return 1; }
