/* Stand-in for the two user32.dll calls of ShellForm.DragWindow (ReleaseCapture, SendMessage) on machines
   without Windows: Mono loads this libuser32.so from the exe's folder for DllImport("user32.dll"). Each call
   is written to standard error and answers what Windows answers on success; no window is moved. */
#include <stdio.h>
#include <stdint.h>

int ReleaseCapture(void) {
    fprintf(stderr, "ReleaseCapture()\n");
    return 1;
}

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam) {
    fprintf(stderr, "SendMessage(%p, 0x%X, 0x%lX, 0x%lX)\n", hWnd, (unsigned)msg, (unsigned long)wParam, (unsigned long)lParam);
    return 0;
}
