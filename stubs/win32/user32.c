/*
 * Stand-in for the Windows user32 function that the licence runtime imports, for running it
 * under Mono on Linux. There is no window system here: EnableWindow changes nothing.
 */
#include <stdint.h>

int32_t EnableWindow(void *window, int32_t enable)
{
    (void)window; (void)enable;
    return 0;
}
