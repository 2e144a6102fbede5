using UIKit;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

/// <summary>
/// Hands startup to UIKit, which runs the event loop through AppDelegate.
/// </summary>
public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        // if you want to use a different Application Delegate class from "AppDelegate"
        // you can specify it here.
        _ = UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
