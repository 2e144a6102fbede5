/*
 * Plays a requested video from a local web server and tracks it with analytics records. Setting
 * PageRequest runs OnPageRequestChanged, which stops at an expired product, then loads or creates
 * the analytics, details and log records and computes the open balance. If opens remain, it starts
 * an EmbedIO server on a free port that streams the file through LocalVideoVaultModule, and points
 * Source at it. The webServer field links that start to OnPageDisappearing, which closes the
 * container service and disposes the server. SaveAnalyticsDetailsAfter360SecondsInterval uses the
 * AnalyticsDetails21 record that the request handler set up.
 */
using App.Shared;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmbedIO;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Shared.Constants;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using System.Windows.Input;

namespace ObroZa.Client.Maui.PageModels;

public partial class PlayVideoPageModel : ObservableObject
{
    /// <summary>
    /// Assigning a new request runs OnPageRequestChanged through the generated partial hook.
    /// </summary>
    [ObservableProperty]
    ShowPageRequest pageRequest;

    /// <summary>
    /// Stays empty until a request with a positive open balance sets it to the local server URL,
    /// and ClosePage empties it again.
    /// </summary>
    [ObservableProperty]
    public string source;
    public RioProductDto? CurrentProduct { get; set; }
    public RioContentDto? CurrentContent { get; set; }
    public ContentValidationTrackingModel? ContentValidationTrackingModel { get; set; }
    public Analytics21? Analytics21 { get; set; }
    public AnalyticsLog21? AnalyticsLog21 { get; set; }
    public AnalyticsDetails21? AnalyticsDetails21 { get; set; }

    [AutoInject]
    private IExceptionHandler exceptionHandler { get; set; }

    [AutoInject]
    private IBitDeviceCoordinator _bitDeviceCoordinator;

    [AutoInject]
    private IStorageService _storageService;

    [AutoInject]
    private IContainerService _containerService;

    [AutoInject]
    private IDataService _dataService;

    [AutoInject]
    private IFilePlayerService _filePlayerService;

    /// <summary>
    /// Each change calls OnMediaElementStateChanged.
    /// </summary>
    [ObservableProperty]
    MediaElementState _mediaElementState;

    [ObservableProperty]
    double speed;

    /// <summary>
    /// Assigned once in the constructor and wraps OnPageDisappearing.
    /// </summary>
    public ICommand PageDisappearingCommand { get; private set; }

    public PlayVideoPageModel()
    {
        PageDisappearingCommand = new Command(OnPageDisappearing);
    }

    public void OnPageDisappearing()
    {
        // webServer is set only once a request has started the local server, so pages that never
        // served a video skip the shutdown. The container service is closed before the server is
        // disposed.
        if (webServer != null)
        {
            _containerService.Close(false);
            webServer.Dispose();
        }
    }

    /// <summary>
    /// Writes the given watch time and the current end time onto the details record loaded for this
    /// content, then saves it. Any exception, including one from a missing record or a failed save,
    /// is caught and dropped, so the caller never learns whether the save worked.
    /// </summary>
    public async void SaveAnalyticsDetailsAfter360SecondsInterval(long watchTimeInSeconds)
    {
        try
        {
            AnalyticsDetails21.WatchTimeInSecondsDetails = watchTimeInSeconds;
            AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
            int savedAnalyticsDetailsId = await _dataService.SaveAnalyticsDetails(AnalyticsDetails21);
            // Keeps the id returned by the save on the in-memory record, so later calls send that
            // id with the same object.
            AnalyticsDetails21._Id = savedAnalyticsDetailsId;
        }
        catch (Exception ex) { }
    }

    [RelayCommand]
    public async Task ClosePage()
    {
        // Empties the player's URL before the container is closed and the page is popped from
        // navigation.
        Source = String.Empty;
        _containerService.Close(false);
        // Safely close the page.
        await Application.Current.MainPage.Navigation.PopAsync();
    }

    /// <summary>
    /// Every failure in loading, validation or server start goes to the exception handler, and the
    /// page stays open without a source.
    /// </summary>
    async partial void OnPageRequestChanged(ShowPageRequest value)
    {
            try
            {
                if (value != null)// if content is not null
                {
                    this.CurrentProduct = value.Product;
                    this.CurrentContent = value.Content;
                    // An expired product gets only an alert. No analytics are loaded and no server
                    // is started.
                    if (value.Product.IsExpired)
                    {
                        string subMessage = $"The serial key for {value.Product.Name} is expired, please purchase new serial key!";
                        await Application.Current.MainPage.DisplayAlert(RioTexts.Expired, subMessage, RioTexts.OK);
                        return;
                    }
                    var contentId = Convert.ToInt32(CurrentContent.Id);
                    var productId = Convert.ToInt32(CurrentProduct.ProductId);
                    var userId = Convert.ToInt32(await _storageService.GetItem(RioConstants.UserIdStorageKey));
                    // Looked up by content, product, user and activation id (CurrentProduct.Id). A
                    // blank record stands in when none is found, so the balance model below can
                    // read its counts.
                    Analytics21 = await _dataService.GetAnalytics21ById(contentId, productId, userId, CurrentProduct.Id);

                    if (Analytics21 == null)
                    {
                        Analytics21 = new();
                    }

                    contentId = Convert.ToInt32(CurrentContent.Id);
                    productId = Convert.ToInt32(CurrentProduct.ProductId);
                    userId = Convert.ToInt32(await _storageService.GetItem(RioConstants.UserIdStorageKey));
                    AnalyticsDetails21 = await _dataService.GetAnalyticsDetailsById(contentId, productId, userId, CurrentProduct.Id);

                    if (AnalyticsDetails21 == null)
                    {
                        // A first viewing starts with zero opens and zero watch time, and its
                        // start time is now.
                        AnalyticsDetails21 = new AnalyticsDetails21
                        {
                            SyncId = Guid.Empty,
                            ActivationId = CurrentProduct.Id,
                            ProductId = CurrentContent.ProductId,
                            ContentId = Convert.ToInt32(CurrentContent.Id),
                            TenantId = Convert.ToInt32(CurrentProduct.TenantId),
                            UserId = Convert.ToInt32(await _storageService.GetItem(RioConstants.UserIdStorageKey)),
                            OpensDetails = 0,
                            WatchTimeInSecondsDetails = 0,
                            StartDateTimeDetails = DateTime.Now
                        };
                    }

                    var deviceType = DeviceInfo.DeviceType.ToString();
                    // Picks the laptop or phone constant from the device coordinator. The log also
                    // keeps the platform's own device type string.
                    var idiom = (await _bitDeviceCoordinator.IsRunningOnLaptop()) ? RioConstants.Laptop : RioConstants.Phone;

                    // A fresh log entry is built for every request. It starts unsynced, with the
                    // minimum sync date and a blank IP address.
                    AnalyticsLog21 = new()
                    {
                        SyncId = Guid.Empty,
                        UserId = Convert.ToInt32(await _storageService.GetItem(RioConstants.UserIdStorageKey)),
                        StartedAt = DateTimeOffset.Now,
                        ContentId = Convert.ToInt32(CurrentContent.Id),
                        ProductId = CurrentContent.ProductId,
                        ContentKey = CurrentContent.ContentKey,
                        ActivationId = CurrentProduct.Id,
                        TenantId = Convert.ToInt32(CurrentProduct.TenantId),
                        Sync = false,
                        SyncDate = DateTimeOffset.MinValue,
                        DeviceName = DeviceInfo.Name,
                        DeviceIdeom = idiom,
                        DeviceType = deviceType,
                        PublicIpAddress = "",
                    };
                    var watchTimeDebitForProduct = await _dataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);
                    // Combines the product's serial key open and watch-time limits, the additional
                    // and consumed values from Analytics21, the per-content details counts and the
                    // content duration into one balance model.
                    ContentValidationTrackingModel = new ContentValidationTrackingModel(
                        Convert.ToInt32(CurrentProduct.SerialKeyOpens),
                        Analytics21.AdditionalOpens,
                        Analytics21.ConsumedOpens,
                        AnalyticsDetails21.OpensDetails,
                        Convert.ToInt32(CurrentProduct.SerialKeyWatchTime),
                        Analytics21.AdditionalWatchTime,
                        CurrentContent.DurationInSeconds,
                        Analytics21.ConsumedWatchTime,
                        AnalyticsDetails21.WatchTimeInSecondsDetails,
                        CurrentContent.ProductTotalAllowedDuration,
                        0,
                        Convert.ToInt32(CurrentProduct.SerialKeyEWatchTimeType));
                    // The video is served only when the combined open balance is above zero.
                    // Otherwise the model's own title and message are shown and the handler
                    // returns.
                    if (ContentValidationTrackingModel.OpensBalanceTotal > 0)
                    {
                        var port = MainApp.FindFreePort();
                        string localUrl = string.Format(LocalWebConstants.BaseUrl, port);
                        // StartNew with an async lambda returns a Task<Task>. Awaiting it waits
                        // only until the lambda first yields inside RunAsync, so the server keeps
                        // running while this method goes on. The using disposes the server when
                        // RunAsync ends.
                        await Task.Factory.StartNew(async () =>
                        {
                            using var server = webServer = new WebServer(HttpListenerMode.EmbedIO, localUrl);
                            // The module reads the request's file path through the container
                            // service.
                            webServer.WithModule(new LocalVideoVaultModule(_containerService, LocalVideoConstants.ReaderContext, value.FilePath));
                            await webServer.RunAsync();
                            await Task.Delay(1);
                        });
                        Source = localUrl + RioText.http_localvaultfullvideo;
                        // After a 100 ms pause, SetSecure is called with an empty string.
                        await Task.Delay(100);
                        await _bitDeviceCoordinator.SetSecure("");
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(ContentValidationTrackingModel.OpensBalanceTotalTitle, ContentValidationTrackingModel.OpensBalanceTotalMessage, RioTexts.OK);
                        return;
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure after the expiry check leaves Source as it was, and the handler
                // deals with the exception.
                exceptionHandler.Handle(ex);
            }
    }
    /// <summary>
    /// Holds the running server, shared by the request handler and OnPageDisappearing.
    /// </summary>
    WebServer webServer;

    partial void OnMediaElementStateChanged(MediaElementState value)
    {
        // Playing and Buffering only break, so no state change does anything here.
        switch(value)
        {
            case MediaElementState.Playing:
                {
                    break;
                }
            case MediaElementState.Buffering:

                break;
        }
    }
}
