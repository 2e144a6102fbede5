/*
 * Turns pub/sub messages into page navigation and, whenever the page appears, applies the theme
 * and offers an app update. The constructor subscribes one handler per topic. Each handler casts
 * the message payload to the type it expects, resolves or builds the matching page, hands it the
 * payload and pushes it onto the navigation stack. One topic instead switches screen-capture
 * protection on or off. Each time the page appears it applies the theme for the system's dark
 * setting and then checks the app store for a newer version, prompting at most once per installed
 * version.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Resources;
using ObroZa.Shared.Services.Contracts;

namespace App.Shared;

public partial class MainPage2 : ContentPage
{
    private readonly IStorageService storageService;
    private readonly IExceptionHandler exceptionHandler;
    private readonly IBitDeviceCoordinator deviceCoordinator;
    private IScreenSecurity screenSecurity;

    public MainPage2(IExceptionHandler exceptionHandler,
                    IBitDeviceCoordinator deviceCoordinator,
                    IPubSubService pubSubService,
                    IStorageService storageService,
                    IScreenSecurity screenSecurity,
                    IServiceProvider serviceProvider)
    {
        this.exceptionHandler = exceptionHandler;
        this.deviceCoordinator = deviceCoordinator;
        this.storageService = storageService;
        this.screenSecurity = screenSecurity;
        InitializeComponent();
        AppConstants.Platform = ResourceStrings.LookupText(40458);
        // Topic names come from the resource string table. Each handler casts its payload
        // directly, so a payload of any other type throws InvalidCastException inside that
        // handler.
        pubSubService.Subscribe(ResourceStrings.LookupText(39939), async args =>
        {
            var request = (ShowPageRequest)args;
            // The request is assigned before the push, so the page model already holds it when the
            // page is shown.
            var page = serviceProvider.GetRequiredService<PlayVideoPage>();
            page.PageModel.PageRequest = request;
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(39986), async args =>
        {
            var request = (ActiveExamDetailsDto)args;
            var page = serviceProvider.GetRequiredService<McqWebPage>();
            page.ViewModel.ExamDetails = request;
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40267), async args =>
        {
            var request = (ShowPageRequest)args;
            var page = serviceProvider.GetRequiredService<PlayAudioPage>();
            page.ViewModel.PageRequest = request;
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40465), async args =>
        {
            var request = (ShowPageRequest)args;
            var page = serviceProvider.GetRequiredService<ShowHtmlPage>();
            page.ViewModel.PageRequest = request;
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40203), async args =>
        {
            var request = (ShowPageRequest)args;
            // This page is constructed directly rather than resolved from the container, taking
            // the request and the storage service as arguments.
            var page = new ZoomMeetingPage(request, storageService);
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40311), async args =>
        {
            var request = (ShowPageRequest)args;
            var page = serviceProvider.GetRequiredService<PlayVodPage>();
            page.PageModel.PageRequest = request;
            // ShowVoD runs before any navigation; a null or empty result leaves the user on the
            // current page.
            var result = await page.PageModel.ShowVoD();
            if (!string.IsNullOrEmpty(result))
            {
                await Navigation.PushAsync(page);
            }
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40272), async args =>
        {
            var request = (ZoomMeetingRequest)args;
            var pageModel = serviceProvider.GetRequiredService<ZoomPageModel>();
            pageModel.MeetingRequest = request;
            var page = new ZoomPage(pageModel);
            await Navigation.PushAsync(page);
        });
        pubSubService.Subscribe(ResourceStrings.LookupText(40245), async args =>
        {
            // A true payload activates protection and false deactivates it.
            var enabled = (bool)args;
            if (enabled)
            {
                screenSecurity.ActivateScreenSecurityProtection();
            }
            else
            {
                screenSecurity.DeactivateScreenSecurityProtection();
            }
        });
    }

    /// <summary>
    /// Because the method is async void, an exception escaping it could not be caught by a caller,
    /// so the try/catch sends it to the exception handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            // The theme is applied before the update check, so the check's delay does not hold it
            // up.
            await deviceCoordinator.ApplyTheme(AppInfo.Current.RequestedTheme == AppTheme.Dark);
            await CheckForUpdates();
        }
        catch (Exception exception)
        {
            exceptionHandler.Handle(exception);
        }
    }

    private async Task CheckForUpdates()
    {
        // The store query waits three seconds after the page appears.
        await Task.Delay(TimeSpan.FromSeconds(3));

        var isUsingLatestVersion = await Maui.AppStores.AppStoreInfo.Current.IsUsingLatestVersionAsync();
        if (!isUsingLatestVersion)
        {
            // The key joins the running app version with a fixed suffix, so each new version has a
            // fresh key and can be prompted once.
            var promptedVersion = await storageService.GetItem($"{AppInfo.Version}{ResourceStrings.LookupText(40130)}");
            if (promptedVersion != ResourceStrings.LookupText(40394))
            {
                // The marker is saved before the alert is shown, so answering No still counts as
                // prompted for this version.
                await storageService.SetItem($"{AppInfo.Version}{ResourceStrings.LookupText(40130)}", ResourceStrings.LookupText(40394), true);
                bool shouldUpdate = await DisplayAlert(AppStrings.NewVersionIsAvailable, AppStrings.UpdateToNewVersion, AppStrings.Yes, AppStrings.No);
                if (shouldUpdate)
                {
                    // The store page opens only when the user chooses Yes.
                    await Maui.AppStores.AppStoreInfo.Current.OpenApplicationInStoreAsync();
                }
            }
        }
    }
}
