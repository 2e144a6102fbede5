// Stand-in for the Apple SDK types the app names (Foundation, UIKit, WebKit, UserNotifications, CoreGraphics).
// Nothing here talks to an OS: the values are plain objects that the host stand-in fills in.
namespace Foundation
{
    /// <summary>
    /// Only keeps the name here; nothing registers the class with an Objective-C runtime, as
    /// Xamarin's Register attribute does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute(string name) : Attribute { public string Name { get; } = name; }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ExportAttribute(string selector) : Attribute { public string Selector { get; } = selector; }

    public class NSObject
    {
        readonly Dictionary<string, NSObject> values = new();
        public object? Value { get; protected init; }
        public static NSObject FromObject(object value) => new() { Value = value };
        /// <summary>
        /// Stores the value in a private dictionary that nothing reads back, where Foundation's
        /// setValue:forKey: sets the object's own property and throws for a key it does not know.
        /// </summary>
        public void SetValueForKey(NSObject value, NSString key) => values[key.ToString()] = value;
        public override string ToString() => Value?.ToString() ?? base.ToString()!;
    }

    public class NSString(string value) : NSObject
    {
        public override string ToString() => value;
        public static explicit operator string(NSString value) => value.ToString();
    }

    public class NSData(byte[] bytes) : NSObject
    {
        public byte[] ToArray() => bytes;
        public string ToHexString() => Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public class NSError(string description) : NSObject
    {
        public NSString Description { get; } = new(description);
    }

    public class NSDictionary : NSObject { }

    public class NSUrl(string address) : NSObject
    {
        readonly Uri uri = new(address);
        public string Path => uri.AbsolutePath;
        public string Query => uri.Query.TrimStart('?');
        public static implicit operator Uri(NSUrl url) => url.uri;
        public override string ToString() => uri.ToString();
    }

    public class NSUrlRequest(NSUrl url) : NSObject { public NSUrl Url { get; } = url; }

    public static class NSUserActivityType
    {
        public static NSString BrowsingWeb { get; } = new("NSUserActivityTypeBrowsingWeb");
    }

    public class NSUserActivity(string activityType) : NSObject
    {
        public string ActivityType { get; } = activityType;
        public NSUrl? WebPageUrl { get; set; }
    }

    public class NSSet<T>(params T[] items) : NSObject { public T[] ToArray() => items; }
}

namespace CoreGraphics
{
    [Flags]
    public enum CGDisplayChangeSummaryFlags : uint { BeginConfiguration = 1, Moved = 2, Add = 16, Remove = 32, Mirror = 256, UnMirror = 512 }
}

namespace UIKit
{
    using Foundation;

    public class UIColor : NSObject { public static UIColor Clear { get; } = new(); }

    public enum UITitlebarTitleVisibility { Visible, Hidden }

    public class UITitlebar { public UITitlebarTitleVisibility TitleVisibility { get; set; } }

    public class UIScene : NSObject { }

    public class UISceneSession : NSObject { }

    public class UISceneConnectionOptions : NSObject
    {
        public NSSet<NSUserActivity> UserActivities { get; init; } = new();
    }

    public class UIWindowScene : UIScene { public UITitlebar? Titlebar { get; } = new(); }

    public class UIWindow : NSObject { public UIWindowScene? WindowScene { get; } = new(); }

    public delegate void UIApplicationRestorationHandler(NSObject[] restorableObjects);

    /// <summary>
    /// IdentifierForVendor below is a Guid that is never null and new on every start; UIKit's is an
    /// NSUuid that stays the same across launches until all of the vendor's apps are removed.
    /// </summary>
    public class UIDevice : NSObject
    {
        public static UIDevice CurrentDevice { get; } = new();
        /// <summary>A vendor id made once per run, as a reinstall would change it.</summary>
        public Guid IdentifierForVendor { get; } = Guid.NewGuid();
    }

    public class UIApplicationDelegate : NSObject
    {
        public virtual bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions) => true;
        public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions) => true;
    }

    public partial class UIApplication : NSObject
    {
        public static UIApplication SharedApplication { get; } = new();
        public UIWindow[] Windows { get; } = [new UIWindow()];
        public UIApplicationDelegate? Delegate { get; internal set; }
        /// <summary>The universal link the launch was started with, if any.</summary>
        public NSUserActivity? UserActivity { get; internal set; }

        /// <summary>Registration succeeds at once with a device token made at random.</summary>
        public void RegisterForRemoteNotifications()
        {
            // Found by reflection, so a delegate without a public method of this name gets no
            // token; on iOS the call returns at once and the token, or a failure, arrives later
            // through the delegate.
            var method = Delegate?.GetType().GetMethod("RegisteredForRemoteNotifications");
            method?.Invoke(Delegate, [this, new NSData(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))]);
        }
    }
}

namespace UserNotifications
{
    using Foundation;

    [Flags]
    public enum UNAuthorizationOptions : ulong { None = 0, Badge = 1, Sound = 2, Alert = 4 }

    [Flags]
    public enum UNNotificationPresentationOptions : ulong { None = 0, Badge = 1, Sound = 2, Alert = 4 }

    public class UNNotification : NSObject { }

    public class UNNotificationResponse : NSObject { }

    public class UNUserNotificationCenterDelegate : NSObject
    {
        public virtual void DidReceiveNotificationResponse(UNUserNotificationCenter center, UNNotificationResponse response, Action completionHandler) { }
        public virtual void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification, Action<UNNotificationPresentationOptions> completionHandler) { }
    }

    public class UNUserNotificationCenter : NSObject
    {
        public static UNUserNotificationCenter Current { get; } = new();
        public UNUserNotificationCenterDelegate? Delegate { get; set; }

        /// <summary>Permission is granted here, as a user would grant it.</summary>
        public void RequestAuthorization(UNAuthorizationOptions options, Action<bool, NSError?> completionHandler) => completionHandler(true, null);
    }
}

namespace WebKit
{
    using Foundation;
    using UIKit;

    [Flags]
    public enum WKAudiovisualMediaTypes : ulong { None = 0, Audio = 1, Video = 2, All = ulong.MaxValue }

    public enum WKNavigationActionPolicy { Cancel, Allow }

    public enum WKNavigationType { LinkActivated, FormSubmitted, BackForward, Reload, FormResubmitted, Other = -1 }

    public class WKWebpagePreferences : NSObject { }

    public class WKNavigationAction : NSObject
    {
        public WKNavigationType NavigationType { get; init; }
        public required NSUrlRequest Request { get; init; }
    }

    public class WKNavigationDelegate : NSObject
    {
        public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, WKWebpagePreferences preferences, Action<WKNavigationActionPolicy, WKWebpagePreferences> decisionHandler) { }
    }

    public class WKWebViewConfiguration : NSObject
    {
        public bool AllowsInlineMediaPlayback { get; set; }
        public WKAudiovisualMediaTypes MediaTypesRequiringUserActionForPlayback { get; set; } = WKAudiovisualMediaTypes.All;
    }

    public class UIScrollView : NSObject { public bool Bounces { get; set; } = true; }

    public class WKWebView : NSObject
    {
        public WKNavigationDelegate? NavigationDelegate { get; set; }
        public WKWebViewConfiguration Configuration { get; } = new();
        public UIColor? BackgroundColor { get; set; }
        public UIScrollView ScrollView { get; } = new();
        public bool Opaque { get; set; } = true;
    }
}
