/*
 * Builds the MAUI app that hosts the Blazor UI on iOS and Mac Catalyst. CreateMauiApp registers a
 * native library resolver, sets up the Blazor WebView host with screen security, loads
 * appsettings.json and calls ConfigureServices. ConfigureServices registers logging, an HttpClient
 * factory and validated settings, and hooks iOS lifecycle events. After the app is built, the
 * local database schema is created before the app is returned. Browsing-web user activities from
 * launch, continuation and scene events go through HandleUserActivity to Routes.OpenUniversalLink.
 * Link taps inside the web view are cancelled there and opened in the system browser instead.
 */
using ObroZa.Client.Core;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.LifecycleEvents;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared;
using ObroZa.Shared.Services;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Logging;
using App.Shared;
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Maui.Helpers;
using Plugin.Maui.ScreenSecurity;
using UIKit;

namespace ObroZa.Client.Maui;
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Runs first, ahead of creating the builder and registering any service.
        NativeLibraryLoader.RegisterResolver();
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<MainApp>()
            .UseMacCatalystHost()
            .UseScreenSecurity();
        // The path comes from the app's base directory, not the current directory; the file is not
        // marked optional, so a missing file makes this call throw.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        builder.ConfigureServices();
        var mauiApp = builder.Build();
        // The context factory is only available from the built service provider, so the schema
        // step must follow Build; the using disposes the context before the app is returned.
        using var dbContext = mauiApp.Services.GetRequiredService<IDbContextFactory<ClientAppDbContext>>().CreateDbContext();
        // EnsureCreated creates the database and schema only if the database does not exist yet;
        // it does not apply migrations to an existing one.
        dbContext.Database.EnsureCreated();
        return mauiApp;
    }

    private static void ConfigureBlazorWebViewMapping()
    {
        // The "WebViewCustomization" entry runs whenever a BlazorWebView handler is mapped, and it
        // configures the native WKWebView.
        BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping("WebViewCustomization", (handler, view) =>
        {
            var webView = handler.PlatformView;
            webView.NavigationDelegate = new CustomWKNavigationDelegate();
            webView.Configuration.AllowsInlineMediaPlayback = true;
            webView.BackgroundColor = UIKit.UIColor.Clear;
            webView.ScrollView.Bounces = false;
            webView.Opaque = false;

            // Non-debug builds stop here, so the version-gated key below is set only in debug
            // builds.
            if (!BuildConfiguration.IsDebug())
                return;

            // Example: iOS 16.3 skips the block and iOS 16.4 enters it; on Mac Catalyst the
            // threshold is 13.3.
            if ((DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst && DeviceInfo.Current.Version >= new Version(13, 3)) ||
                (DeviceInfo.Current.Platform == DevicePlatform.iOS && DeviceInfo.Current.Version >= new Version(16, 4)))
            {
                webView.SetValueForKey(Foundation.NSObject.FromObject(true), new Foundation.NSString("DebugSettingKey"));
            }
        });
    }

    public static void ConfigureServices(this MauiAppBuilder builder)
    {
        var configuration = builder.Configuration;
        var services = builder.Services;

        services.AddMauiBlazorWebView();
        ConfigureBlazorWebViewMapping();

        if (BuildConfiguration.IsDebug())
        {
            services.AddBlazorWebViewDeveloperTools();
        }

        var apiBaseUri = configuration.GetApiServerAddress();
        // The result of TryCreate is ignored, so if the configured address is not an absolute URI,
        // baseUri stays null and clients get no BaseAddress.
        Uri.TryCreate(apiBaseUri, UriKind.Absolute, out var baseUri);

        builder.Logging.AddConfiguration(configuration.GetSection(Constants.Logging));

        // Transient, so every resolution creates a new HttpClient around the handler keyed by
        // Constants.ClientName; resolution throws if no such handler is registered.
        services.AddTransient(serviceProvider =>
        {
            var messageHandler = serviceProvider.GetRequiredKeyedService<HttpMessageHandler>(Constants.ClientName);
            var client = new HttpClient(messageHandler)
            {
                BaseAddress = baseUri
            };
            return client;
        });

        if (BuildConfiguration.IsDebug())
            builder.Logging.AddDebug();
        builder.Logging.AddConsole();
        if (OperatingSystem.IsWindows())
            builder.Logging.AddEventLog();
        builder.Logging.AddEventSourceLogger();
        // The telemetry connection string is read from configuration under
        // Constants.ApplicationInsightsKey, and each telemetry item passes through
        // MauiTelemetryInitializer.
        builder.Logging.AddApplicationInsights(
            configureTelemetryConfiguration: config =>
            {
                config.TelemetryInitializers.Add(new MauiTelemetryInitializer());
                config.ConnectionString = configuration[Constants.ApplicationInsightsKey];
            }, configureApplicationInsightsLoggerOptions: options => { options.IncludeScopes = true; });

        // Both settings types bind from the configuration root, and ValidateOnStart runs their
        // validation when the host starts rather than on first use.
        services.AddOptions<ClientAppSettings>().Bind(configuration).ValidateOnStart();
        services.AddOptions<SharedAppSettings>().Bind(configuration).ValidateOnStart();

        services.AddClientMauiServices();
        // Lets consumers inject the settings objects directly; each resolution reads the value
        // from the current options snapshot.
        services.AddTransient(serviceProvider =>
            serviceProvider.GetRequiredService<IOptionsSnapshot<SharedAppSettings>>().Value);
        services.AddTransient(serviceProvider =>
            serviceProvider.GetRequiredService<IOptionsSnapshot<ClientAppSettings>>().Value);

        builder.ConfigureLifecycleEvents(lifecycleBuilder =>
        {
            lifecycleBuilder.AddiOS(iOSEvents =>
            {
                // Handles a universal link that launched the app; the bool from HandleUserActivity
                // becomes the handler's result.
                iOSEvents.FinishedLaunching((app, data) => HandleUserActivity(app.UserActivity));
                iOSEvents.ContinueUserActivity((application, userActivity, completionHandler) =>
                    HandleUserActivity(userActivity));

                // Scene lifecycle events are registered only on iOS or Mac Catalyst 13 and later.
                if (OperatingSystem.IsIOSVersionAtLeast(13) || OperatingSystem.IsMacCatalystVersionAtLeast(13))
                {
                    // Takes the first browsing-web activity among the connection options, or null
                    // if there is none, which HandleUserActivity then rejects.
                    iOSEvents.SceneWillConnect((scene, session, connectionOptions) =>
                        HandleUserActivity(connectionOptions.UserActivities.ToArray().FirstOrDefault(x =>
                            x.ActivityType == (string)Foundation.NSUserActivityType.BrowsingWeb)));
                    iOSEvents.SceneContinueUserActivity((scene, userActivity) => HandleUserActivity(userActivity));
                }
            });
        });
    }

    internal static bool HandleUserActivity(Foundation.NSUserActivity? userActivity)
    {
        // Returns false for a null activity, a non-browsing-web type, or a missing URL.
        if (userActivity?.ActivityType != (string)Foundation.NSUserActivityType.BrowsingWeb ||
            userActivity.WebPageUrl is null)
        {
            return false;
        }

        // Example: path "/item" with query "id=5" gives "/item?id=5"; with a null query the result
        // is "/item?".
        var path = userActivity.WebPageUrl.Path + "?" + userActivity.WebPageUrl.Query;
        // The navigation task is discarded, so true is returned without waiting for routing to
        // finish.
        _ = Routes.OpenUniversalLink(path);
        return true;
    }

    public class CustomWKNavigationDelegate : WebKit.WKNavigationDelegate
    {
        public override void DecidePolicy(WebKit.WKWebView webView, WebKit.WKNavigationAction navigationAction,
            WebKit.WKWebpagePreferences preferences,
            System.Action<WebKit.WKNavigationActionPolicy, WebKit.WKWebpagePreferences> decisionHandler)
        {
            if (decisionHandler != null)
            {
                // Link-activated navigations are cancelled inside the web view, and every other
                // navigation type is allowed.
                decisionHandler(navigationAction.NavigationType == WebKit.WKNavigationType.LinkActivated ? WebKit.WKNavigationActionPolicy.Cancel : WebKit.WKNavigationActionPolicy.Allow, preferences);
            }

            if (navigationAction.NavigationType == WebKit.WKNavigationType.LinkActivated)
            {
                // Make sure to call decisionHandler before OpenAsync to prevent crash on iOS
                // https://stackoverflow.com/questions/34222397/facebook-error-cant-call-decisionhandler-with-3-for-this-type-of-request-ie
                _ = Browser.OpenAsync(navigationAction.Request.Url);
            }
        }
    }
}
