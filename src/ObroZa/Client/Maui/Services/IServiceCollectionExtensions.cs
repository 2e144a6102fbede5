/*
 * Registers the MAUI client's database, HTTP handler, JSON options, services, API controllers,
 * pages and page models with dependency injection. Singletons give one instance to every consumer,
 * which lets state such as the pub-sub handlers be shared across the app. Transient registrations
 * give each resolve a new instance.
 */
using System.Text.Json;
using App.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core;
using ObroZa.Client.Core.Controllers;
using ObroZa.Client.Core.Controllers.Identity;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Client.Maui.Platforms.MacCatalyst;
using ObroZa.Client.Maui.Platforms.MacCatalyst.Services;
using ObroZa.Shared.Services;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Client.Maui.Services;

public static class IServiceCollectionExtensions
{
    /// <summary>The app's own services, pages and page models.</summary>
    public static IServiceCollection AddClientMauiServices(this IServiceCollection services)
    {
        // The SQLite file lives in the app data directory. A factory is registered instead of a
        // context so that the singleton DataService can open one context per call.
        services.AddDbContextFactory<ClientAppDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(FileSystem.AppDataDirectory, "ObroZa.db")}"));
        // Gives each resolve a new plain HttpClientHandler under the key held in
        // Constants.ClientName, for code that resolves it by that key.
        services.AddKeyedTransient<HttpMessageHandler>(Constants.ClientName, (_, _) => new HttpClientHandler());
        // One shared JsonSerializerOptions with web defaults: camelCase names and case-insensitive
        // reading. It becomes read-only once first used.
        services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web));

        services.AddSingleton<IStorageService, MauiStorageService>();
        services.AddSingleton<IBitDeviceCoordinator, MauiDeviceCoordinator>();
        services.AddSingleton<IPubSubService, PubSubService>();
        services.AddSingleton<IExceptionHandler, ExceptionHandler>();
        services.AddSingleton<IDataService, DataService>();
        services.AddSingleton<IScreenService, ScreenCaptureService>();
        services.AddSingleton<IWindowEventsService, MauiWindowEventsService>();
        services.AddSingleton<IDownloadService, MauiDownloadService>();
        // The Mac Catalyst push service is the only IPushNotificationService registered here.
        services.AddSingleton<IPushNotificationService, MacCatalystPushNotificationService>();
        // Transient, so each consumer gets a separate container service to Init, Open and Close.
        services.AddTransient<IContainerService, MauiContainer2022Service>();
        services.AddTransient<IFilePlayerService, MauiFilePlayerService>();
        services.AddTransient<IFilePickerService, MauiFilePickerService>();
        services.AddTransient<IPlayerJSService, MauiJSService>();
        services.AddTransient<IAuthTokenProvider, AuthTokenProvider>();
        services.AddTransient<IContentController, ContentController>();
        services.AddTransient<IPushNotificationController, PushNotificationController>();
        services.AddTransient<IAccountController, AccountController>();

        // Pages and page models are transient, so each resolve, such as one for a navigation, gets
        // a new instance.
        services.AddTransient<MainPage2>();
        services.AddTransient<PlayVideoPage>();
        services.AddTransient<PlayAudioPage>();
        services.AddTransient<PlayVodPage>();
        services.AddTransient<ShowHtmlPage>();
        services.AddTransient<McqWebPage>();
        services.AddTransient<PlayVideoPageModel>();
        services.AddTransient<PlayVodPageModel>();
        services.AddTransient<ContentPlayerViewModel>();
        services.AddTransient<McqWebPageModel>();
        services.AddTransient<ZoomPageModel>();

        // Returns the result of AddAutoInjection, so the call can be chained.
        return services.AddAutoInjection();
    }
}
