/* Stand-in for SetThreadExecutionState from Windows' kernel32.dll, loaded with LD_PRELOAD under Mono. */
#include <stdio.h>

#define ES_SYSTEM_REQUIRED 0x00000001u
#define ES_DISPLAY_REQUIRED 0x00000002u

static __thread unsigned int state;

/* Keeps the thread's execution state, reports each change on stderr and returns the previous state. */
unsigned int SetThreadExecutionState(unsigned int executionState) {
    unsigned int previous = state;
    state = executionState;
    if (executionState & (ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED))
        fprintf(stderr, "kernel32 stand-in: system%s kept awake\n", executionState & ES_DISPLAY_REQUIRED ? " and display" : "");
    else
        fprintf(stderr, "kernel32 stand-in: awake request released\n");
    return previous;
}
