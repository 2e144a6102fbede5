/* Stand-in for the CoreGraphics display calls: one online, awake, unmirrored display. */
#include <stdint.h>

typedef void (*reconfiguration_callback)(uint32_t display, uint32_t flags, void *user_info);

static int32_t fill(uint32_t max_displays, uint32_t *displays, uint32_t *count)
{
    *count = max_displays > 0 ? 1 : 0;
    if (*count)
        displays[0] = 1;
    return 0;
}

int32_t CGGetActiveDisplayList(uint32_t max_displays, uint32_t *displays, uint32_t *count) { return fill(max_displays, displays, count); }
int32_t CGGetOnlineDisplayList(uint32_t max_displays, uint32_t *displays, uint32_t *count) { return fill(max_displays, displays, count); }
void CGDisplayRegisterReconfigurationCallback(reconfiguration_callback callback, void *user_info) { (void)callback; (void)user_info; }
uint32_t CGDisplayIsAsleep(uint32_t display) { (void)display; return 0; }
uint32_t CGDisplayIsOnline(uint32_t display) { return display == 1; }
uint32_t CGDisplayMirrorsDisplay(uint32_t display) { (void)display; return 0; }
