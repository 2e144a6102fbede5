/*
 * Watches display configuration on Mac Catalyst by registering a CoreGraphics reconfiguration
 * callback in the constructor. On each change it lists the active displays, and for each one that
 * is awake and online it writes to the console either the display it mirrors or its own id.
 * Nothing is stored or returned; the results appear only as console output.
 */
using CoreGraphics;
using ObroZa.Client.Core.Services.Contracts;
using System;
using System.Runtime.InteropServices;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

public class ScreenCaptureService : IScreenService
{
    /// <summary>
    /// Signature must match the native CoreGraphics reconfiguration callback so the marshaller can
    /// pass it as a function pointer.
    /// </summary>
    private delegate void DisplayReconfigurationCallback(uint display, CGDisplayChangeSummaryFlags flags, nint userInfo);

    /// <summary>
    /// Kept in a field so the delegate stays reachable for the life of the service while native
    /// code holds a pointer to it. If it were collected, the callback would point at freed code.
    /// </summary>
    private readonly DisplayReconfigurationCallback _reconfigurationCallback;

    /// <summary>
    /// These P/Invoke declarations bind straight to the CoreGraphics framework binary by its system
    /// path.
    /// </summary>
    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGDisplayRegisterReconfigurationCallback(DisplayReconfigurationCallback callback, nint userInfo);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGGetActiveDisplayList(uint maxDisplays, uint[] displays, out uint displayCount);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGDisplayIsAsleep(uint display);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGDisplayIsOnline(uint display);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGDisplayMirrorsDisplay(uint display);

    public ScreenCaptureService()
    {
        _reconfigurationCallback = OnDisplayReconfiguration;
        CGDisplayRegisterReconfigurationCallback(_reconfigurationCallback, IntPtr.Zero);
    }

    private void OnDisplayReconfiguration(uint display, CGDisplayChangeSummaryFlags flags, nint userInfo)
    {
        Console.WriteLine("Display configuration changed.");
        CheckScreenMirroring();
    }

    public void CheckScreenMirroring()
    {
        uint displayCount = 0;
        // Caps the query at 16 displays; any further active displays are not reported.
        uint maxDisplays = 16;

        uint[] displays = new uint[maxDisplays];
        CGGetActiveDisplayList(maxDisplays, displays, out displayCount);

        // Iterates only up to the count the native call reports, not the array length.
        for (uint i = 0; i < displayCount; i++)
        {
            uint display = displays[i];
            bool isAwake = CGDisplayIsAsleep(display) == 0;
            if (isAwake)
            {
                if (CGDisplayIsOnline(display) != 0)
                {
                    // CoreGraphics returns the id of the display being mirrored, or 0 when this
                    // display mirrors nothing.
                    var mirroredDisplay = CGDisplayMirrorsDisplay(display);
                    if (mirroredDisplay != 0)
                    {
                        Console.WriteLine($"Video Source: {display}, Sink: {mirroredDisplay}");
                    }
                    else
                    {
                        Console.WriteLine($"Mirroring to: {display}");
                    }
                }
            }
        }
    }

}
