/*
 * Counts online displays on macOS through a CoreGraphics P/Invoke call, returning one if the call
 * fails.
 */
using System.Runtime.InteropServices;

namespace ObroZa
{
    public class DisplayService
    {
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGGetOnlineDisplayList")]
        private static extern int GetOnlineDisplayList(uint maxDisplays, [Out] uint[] onlineDisplays, out uint displayCount);

        public static int GetConnectedDisplays()
        {
            uint[] displays = new uint[16];
            // The limit of 16 must not exceed the buffer length, and a result of 0 means success.
            int result = GetOnlineDisplayList(16, displays, out uint displayCount);
            if (result == 0)
            {
                return (int)displayCount;
            }
            // Any nonzero error code falls back to 1.
            return 1;
        }
    }
}
