// Stand-in for MAUI's iOS platform layer (MauiUIApplicationDelegate, the iOS lifecycle events) and for UIKit's
// UIApplication.Main: the host that brings the app up headless on this machine and keeps it running until
// standard input closes.
using Foundation;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.LifecycleEvents;
using UIKit;

namespace Microsoft.Maui
{
    public abstract class MauiUIApplicationDelegate : UIApplicationDelegate, IPlatformApplication
    {
        IWindow? window;

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; } = default!;

        public IApplication Application { get; protected set; } = default!;

        /// <summary>Builds the app and its services.</summary>
        public override bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions)
        {
            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
            return true;
        }

        /// <summary>Opens the app's window with stand-in handlers and raises the launch events.</summary>
        public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            Application = Services.GetRequiredService<IApplication>();
            window = Application.CreateWindow(new ActivationState(new MauiContext(Services)));
            window.Handler = new StandInWindowHandler(new MauiContext(Services));
            window.Created();
            window.Activated();
            var launched = true;
            Services.GetRequiredService<ILifecycleEventService>()
                .InvokeEvents<iOSLifecycle.FinishedLaunching>(nameof(iOSLifecycle.FinishedLaunching), del => launched &= del(application, launchOptions));
            return launched;
        }

        /// <summary>Called by the host when standard input closes.</summary>
        public virtual void WillTerminate(UIApplication application)
        {
            window?.Deactivated();
            window?.Destroying();
        }
    }

    /// <summary>Stand-in window handler: no platform window; it hands its page a stand-in handler.</summary>
    public class StandInWindowHandler : ElementHandler<IWindow, object>
    {
        public StandInWindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow, StandInWindowHandler>(ElementMapper)
        {
            [nameof(IWindow.Content)] = (handler, window) => StandInViewHandler.Attach(window.Content, handler.MauiContext!),
        }) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// Stand-in handler for every page and view: no platform view. A navigation request is answered at once,
    /// after the new pages got handlers of their own.
    /// </summary>
    public class StandInViewHandler : ViewHandler<IView, object>
    {
        static readonly CommandMapper<IView, StandInViewHandler> Commands = new(ViewCommandMapper)
        {
            ["RequestNavigation"] = (handler, view, request) =>
            {
                var navigation = (NavigationRequest)request!;
                foreach (var page in navigation.NavigationStack)
                    Attach(page, handler.MauiContext!);
                ((IStackNavigation)view).NavigationFinished(navigation.NavigationStack);
            },
        };

        public StandInViewHandler() : base(new PropertyMapper<IView, StandInViewHandler>(ViewMapper), Commands) { }

        protected override object CreatePlatformView() => new();

        /// <summary>Gives the view and all views below it a handler: a keyed IElementHandler from the
        /// services where one is registered for the view's type, else the stand-in.</summary>
        public static void Attach(IView? view, IMauiContext context)
        {
            if (view is not Element element)
                return;
            foreach (var item in new[] { element }.Concat(element.GetVisualTreeDescendants().OfType<Element>()))
            {
                if (item.Handler is not null || item is not IView)
                    continue;
                var handler = context.Services.GetKeyedService<IElementHandler>(item.GetType()) ?? new StandInViewHandler();
                handler.SetMauiContext(context);
                item.Handler = handler;
            }
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class iOSLifecycle
    {
        public delegate bool FinishedLaunching(UIApplication application, NSDictionary launchOptions);
        public delegate bool ContinueUserActivity(UIApplication application, NSUserActivity userActivity, UIApplicationRestorationHandler completionHandler);
        public delegate void SceneWillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions);
        public delegate void SceneContinueUserActivity(UIScene scene, NSUserActivity userActivity);
    }

    public interface IiOSLifecycleBuilder : ILifecycleBuilder { }

    public static class iOSLifecycleExtensions
    {
        class Builder(ILifecycleBuilder builder) : IiOSLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }

        public static ILifecycleBuilder AddiOS(this ILifecycleBuilder builder, Action<IiOSLifecycleBuilder> configure)
        {
            configure(new Builder(builder));
            return builder;
        }

        public static IiOSLifecycleBuilder FinishedLaunching(this IiOSLifecycleBuilder builder, iOSLifecycle.FinishedLaunching del) => Add(builder, del);
        public static IiOSLifecycleBuilder ContinueUserActivity(this IiOSLifecycleBuilder builder, iOSLifecycle.ContinueUserActivity del) => Add(builder, del);
        public static IiOSLifecycleBuilder SceneWillConnect(this IiOSLifecycleBuilder builder, iOSLifecycle.SceneWillConnect del) => Add(builder, del);
        public static IiOSLifecycleBuilder SceneContinueUserActivity(this IiOSLifecycleBuilder builder, iOSLifecycle.SceneContinueUserActivity del) => Add(builder, del);

        static IiOSLifecycleBuilder Add<TDelegate>(IiOSLifecycleBuilder builder, TDelegate del) where TDelegate : Delegate
        {
            builder.AddEvent(typeof(TDelegate).Name, del);
            return builder;
        }
    }
}

namespace UIKit
{
    using Microsoft.Maui;
    using Microsoft.Maui.Hosting;

    public partial class UIApplication
    {
        /// <summary>
        /// The host: launches the app (see <see cref="Launch"/>), keeps it running until standard input closes, then
        /// ends it.
        /// </summary>
        public static int Main(string[]? args, string? principalClassName, Type delegateType)
        {
            var dispatcher = Launch(args, delegateType);
            ConsoleDialog.RunUntilInputCloses();
            dispatcher.DispatchAsync(() => (SharedApplication.Delegate as MauiUIApplicationDelegate)?.WillTerminate(SharedApplication)).GetAwaiter().GetResult();
            return 0;
        }

        /// <summary>
        /// Sets up the main thread and the Essentials, creates the delegate and launches it on the main thread. A
        /// first argument that is an absolute URL becomes the launch's universal link.
        /// </summary>
        public static IDispatcher Launch(string[]? args, Type delegateType)
        {
            var dispatcher = HostDispatcher.Start();
            StandInEssentials.Install();
            if (args is { Length: > 0 } && Uri.IsWellFormedUriString(args[0], UriKind.Absolute))
                SharedApplication.UserActivity = new NSUserActivity((string)NSUserActivityType.BrowsingWeb) { WebPageUrl = new NSUrl(args[0]) };
            dispatcher.DispatchAsync(() =>
            {
                var appDelegate = (UIApplicationDelegate)Activator.CreateInstance(delegateType)!;
                SharedApplication.Delegate = appDelegate;
                appDelegate.WillFinishLaunching(SharedApplication, new NSDictionary());
                appDelegate.FinishedLaunching(SharedApplication, new NSDictionary());
                Console.WriteLine("Application started. Close standard input to quit.");
            }).GetAwaiter().GetResult();
            return dispatcher;
        }
    }

    /// <summary>Registrations the host needs inside the app's container: alerts printed on the console.</summary>
    public static class HostAppBuilderExtensions
    {
        public static MauiAppBuilder UseMacCatalystHost(this MauiAppBuilder builder)
        {
            builder.Services.AddKeyedSingleton<Func<Microsoft.Maui.Controls.Page, Microsoft.Maui.Controls.Internals.AlertArguments, Task<bool>>>(
                "Microsoft.Maui.Controls.DisplayAlert", (_, _) => (page, alert) =>
                {
                    Console.WriteLine($"ALERT: {alert.Title} | {alert.Message} | [{alert.Accept}] [{alert.Cancel}]");
                    return Task.FromResult(alert.Accept is not null);
                });
            return builder;
        }
    }
}
