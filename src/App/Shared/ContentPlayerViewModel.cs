/*
 * Holds the state and commands of a content player page: injected services, the analytics records
 * filled when a page request arrives, the player URL and web view navigation commands. Setting
 * PageRequest is the entry point, since its change handler sets Url. The commands then act on the
 * web view showing that URL, and ExitAsync clears the URL, closes the container and pops the page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;

using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Client.Core.Services.Contracts;

namespace App.Shared;

public partial class ContentPlayerViewModel : ObservableObject
{
    private IExceptionHandler exceptionHandler;
    private ContentValidationTrackingModel validationTracking;
    private Analytics21 analytics;
    private AnalyticsLog21 analyticsLog;
    private AnalyticsDetails21 analyticsDetails;
    private ICommand actionCommand;

    /// <summary>
    /// These are plain properties without change notification, so bindings do not update when they
    /// are reassigned.
    /// </summary>
    public ContentValidationTrackingModel ValidationTracking { get { return validationTracking; } set { validationTracking = value; } }
    public Analytics21 Analytics { get { return analytics; } set { analytics = value; } }
    public AnalyticsLog21 AnalyticsLog { get { return analyticsLog; } set { analyticsLog = value; } }
    public AnalyticsDetails21 AnalyticsDetails { get { return analyticsDetails; } set { analyticsDetails = value; } }
    public ICommand ActionCommand { get { return actionCommand; } private set { actionCommand = value; } }

    /// <summary>
    /// The generated setter for this field calls OnPageRequestChanged, which loads analytics and
    /// sets Url.
    /// </summary>
    [ObservableProperty]
    private ShowPageRequest pageRequest;
    [ObservableProperty]
    public string url;
    [ObservableProperty]
    public bool isErrorShown;
    [AutoInject]
    private IExceptionHandler ExceptionHandler
    {
        get
        {
            return exceptionHandler;
        }
        set
        {
            exceptionHandler = value;
        }
    }

    /// <summary>
    /// The AutoInject mechanism fills these services, and they must be set before a page request
    /// arrives or a command runs.
    /// </summary>
    [AutoInject]
    private IBitDeviceCoordinator deviceService;
    [AutoInject]
    private IStorageService storageService;
    [AutoInject]
    private IContainerService containerService;
    [AutoInject]
    private IDataService dataService;
    [AutoInject]
    private IFilePlayerService filePlayerService;

    public async Task CloseFilePlayerAsync()
    {
        await filePlayerService.CloseAsync();
    }

    /// <summary>
    /// Runs after each web view navigation. It clears the error flag and shows an alert with the
    /// result name for any result other than Success, ignoring any exception from the alert.
    /// </summary>
    [RelayCommand]
    private async void OnNavigated(WebNavigatedEventArgs args)
    {
        try
        {
            IsErrorShown = false;
            if (args.Result != WebNavigationResult.Success)
            {
                await Application.Current.MainPage.DisplayAlert(ResourceStrings.LookupText(33954), args.Result.ToString(), ResourceStrings.LookupText(34123));
            }
        }
        catch { }
    }

    /// <summary>
    /// Each navigation command takes the web view as its command parameter; back and forward do
    /// nothing when the history allows no move.
    /// </summary>
    [RelayCommand]
    private void GoBack(WebView webView)
    {
        if (webView.CanGoBack)
            webView.GoBack();
    }
    [RelayCommand]
    private void GoForward(WebView webView)
    {
        if (webView.CanGoForward)
            webView.GoForward();
    }
    [RelayCommand]
    private void Reload(WebView webView)
    {
        webView.Reload();
    }

    /// <summary>
    /// Hands the current Url to the system launcher, and any exception from the launch is ignored.
    /// </summary>
    [RelayCommand]
    private async void OpenInBrowser()
    {
        try
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(Url);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Url is cleared first, raising change notification for its bindings; the container is then
    /// closed with false before the page is popped.
    /// </summary>
    [RelayCommand]
    public async Task ExitAsync()
    {
        Url = string.Empty;
        containerService.Close(false);
        await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PopAsync();
    }
}
