/*
 * Raises WindowClosed to any subscribers when WindowClosing is called; if there are no
 * subscribers, the call does nothing.
 */
using System;
using UIKit;
using ObroZa.Client.Core.Services;

namespace ObroZa.Client.Maui.Services;

public class MauiWindowEventsService : IWindowEventsService
{
    public event EventHandler? WindowClosed;

    public void WindowClosing()
    {
        WindowClosed?.Invoke(this, EventArgs.Empty);
    }
}
