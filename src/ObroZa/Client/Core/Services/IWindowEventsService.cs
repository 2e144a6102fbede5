/*
 * Contract for window closing: a WindowClosing call and a WindowClosed event.
 */
namespace ObroZa.Client.Core.Services;

public interface IWindowEventsService
{
    event EventHandler? WindowClosed;
    void WindowClosing();
}
