/*
 * Prepares a local audio playback session. When a page request arrives, the code checks expiry and
 * remaining opens and loads or creates the usage analytics records. It then serves the requested
 * file through a loopback EmbedIO web server, and that server's stream URL becomes Source.
 * OnPageRequestChanged is the entry point: it fills CurrentProduct, CurrentContent, the analytics
 * objects and _server, which OnPageDisappearing and SaveAnalyticsDetailsAfter360SecondsInterval
 * later rely on. The container service is shared between the streaming module and the disappearing
 * handler. Failures during setup go to the injected exception handler.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmbedIO;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Resources.Languages;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Shared.Constants;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Client.Maui.PageModels;

public partial class PlayAudioPageModel : ObservableObject
{

    /// <summary>
    /// Receives exceptions raised inside OnPageRequestChanged's try block while a request is being
    /// set up.
    /// </summary>
    [AutoInject] private IExceptionHandler? exceptionHandler { get; set; }

    /// <summary>
    /// Setting this property is what starts a playback session, through the generated call to
    /// OnPageRequestChanged.
    /// </summary>
    [ObservableProperty]
    ShowPageRequest? pageRequest;

    [ObservableProperty]
    public string? source;

    public RioProductDto? CurrentProduct { get; set; }
    public RioContentDto? CurrentContent { get; set; }
    public ContentValidationTrackingModel? ContentValidationTrackingModel { get; set; }
    public Analytics21? Analytics21 { get; set; }
    public AnalyticsLog21? AnalyticsLog21 { get; set; }
    public AnalyticsDetails21? AnalyticsDetails21 { get; set; }
  
    [AutoInject] IBitDeviceCoordinator bitDeviceCoordinator = default!;
    [AutoInject] IStorageService storageService = default!;

    public ICommand PageDisappearingCommand { get; private set; }
    /// <summary>
    /// Passed to LocalVideoVaultModule when the server is built, and closed with false when the
    /// page disappears.
    /// </summary>
    [AutoInject] private readonly IContainerService _containerService;

    [AutoInject] IDataService _dataService;


    /// <summary>
    /// Only pops the current page off the main page's navigation stack; stopping the server is left
    /// to OnPageDisappearing.
    /// </summary>
    [RelayCommand]
    public async Task Back()
    {
        await Application.Current!.MainPage!.Navigation.PopAsync();
    }

    //Used by MediaElement
    [ObservableProperty]
    CommunityToolkit.Maui.Core.Primitives.MediaElementState mediaElementState;

    //Used by MediaElement
    [ObservableProperty]
    double speed;

    /// <summary>
    /// Stays null when the product is expired or no opens remain, so OnPageDisappearing then has
    /// nothing to stop.
    /// </summary>
    WebServer? _server = null;

    partial void OnMediaElementStateChanged(CommunityToolkit.Maui.Core.Primitives.MediaElementState value)
    {
        switch (value)
        {
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Opening:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Buffering:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Paused:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Stopped:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.Failed:
                break;
            case CommunityToolkit.Maui.Core.Primitives.MediaElementState.None:
                break;
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The assigned number is read from
    /// the local endpoint, and the listener is stopped so the web server can bind that number
    /// itself.
    /// </summary>
    private static int GetAvailablePort()
    {
        int port;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public PlayAudioPageModel(IBitDeviceCoordinator bitDeviceCoordinator)
    {
        this.bitDeviceCoordinator = bitDeviceCoordinator;
        // The command is created here so the page can bind to it before any request has been set.
        PageDisappearingCommand = new Command(OnPageDisappearing);
        bitDeviceCoordinator.SetSecure("");
    }

    //Stop Embedio on PageDisappering
    public void OnPageDisappearing()
    {
        // Covers pages closed before a server started, for example after the expired or no-opens
        // alert.
        if (_server is not null)
        {
            _containerService.Close(false);
            _server.Dispose();
        }
    }

    async partial void OnPageRequestChanged(ShowPageRequest? pageRequest)
    {
        try
        {
            if (pageRequest is not null)
            {
                CurrentProduct = pageRequest.Product;
                CurrentContent = pageRequest.Content;

                // An expired product only shows an alert; no analytics are loaded and no server
                // starts.
                if (CurrentProduct.IsExpired)
                {
                    string expiredMessage = string.Format(AppResources.product_is_expired_message, pageRequest.Product.Name);
                    await Application.Current!.MainPage!.DisplayAlert(AppResources.product_expire_message, expiredMessage, AppResources.Close);
                }
                else
                {

                    // A stored user id that is null converts to 0, while a non-numeric one throws
                    // FormatException and lands in the catch below.
                    int contentId = System.Convert.ToInt32(CurrentContent.Id);
                    int productId = System.Convert.ToInt32(CurrentProduct.ProductId);

                    string userId = await storageService.GetItem(RioConstants.UserIdStorageKey);
                    this.Analytics21 = await _dataService.GetAnalytics21ById(contentId, productId, System.Convert.ToInt32(userId), CurrentProduct.Id);
                    // A missing summary record is replaced by a default Analytics21, so its
                    // consumed and additional counts can still be read when the validation model
                    // is built.
                    if (this.Analytics21 == null)
                    {
                        this.Analytics21 = new Analytics21();
                    }

                    int currentContentId = System.Convert.ToInt32(CurrentContent.Id);
                    int currentProductId = System.Convert.ToInt32(CurrentProduct.ProductId);

                    string currentUserId = await storageService.GetItem(RioConstants.UserIdStorageKey);
                    this.AnalyticsDetails21 = await _dataService.GetAnalyticsDetailsById(currentContentId, currentProductId, System.Convert.ToInt32(currentUserId), CurrentProduct.Id);
                    // Without a saved details record, a fresh one starts at zero opens and zero
                    // watch time. It is stamped with the current local time, and SyncId stays
                    // Guid.Empty.
                    if (this.AnalyticsDetails21 == null)
                    {
                        this.AnalyticsDetails21 = new AnalyticsDetails21()
                        {
                            SyncId = Guid.Empty,
                            ActivationId = CurrentProduct.Id,
                            ProductId = CurrentContent.ProductId,
                            ContentId = System.Convert.ToInt32(CurrentContent.Id),
                            TenantId = System.Convert.ToInt32(CurrentProduct.TenantId),
                            UserId = System.Convert.ToInt32(await storageService.GetItem(RioConstants.UserIdStorageKey)),
                            OpensDetails = 0,
                            WatchTimeInSecondsDetails = 0,
                            StartDateTimeDetails = DateTime.Now
                        };
                    }


                    var currentDeviceType = DeviceInfo.DeviceType.ToString();

                    bool isRunningOnLaptop = await bitDeviceCoordinator.IsRunningOnLaptop();
                    // Only two idioms are recorded: Desktop when the coordinator reports a laptop,
                    // and Phone otherwise, whatever DeviceType says.
                    string currentDeviceIdiom = isRunningOnLaptop ? "Desktop" : "Phone";

                    // Builds the per-session log with sync off, a minimum sync date and the
                    // loopback address in PublicIpAddress.
                    this.AnalyticsLog21 = new()
                    {
                        UserId = System.Convert.ToInt32(await storageService.GetItem(RioConstants.UserIdStorageKey)),
                        StartedAt = DateTimeOffset.Now,
                        ContentId = System.Convert.ToInt32(CurrentContent.Id),
                        ContentKey = CurrentContent.ContentKey,
                        TenantId = System.Convert.ToInt32(CurrentProduct.TenantId),
                        ProductId = CurrentContent.ProductId,
                        ActivationId = CurrentProduct.Id,
                        Sync = false,
                        SyncId = Guid.Empty,
                        SyncDate = DateTimeOffset.MinValue,

                        DeviceName = DeviceInfo.Name,
                        DeviceIdeom = currentDeviceIdiom,
                        DeviceType = currentDeviceType,
                        PublicIpAddress = "127.0.0.1"
                    };


                    long watchTimeDebitForProduct = await _dataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);
                    // Combines the serial key limits, extra allowances, consumed totals and this
                    // content's figures into one model. Its OpensBalanceTotal decides whether
                    // playback may start.
                    this.ContentValidationTrackingModel = new ContentValidationTrackingModel
                         (
                             System.Convert.ToInt32(CurrentProduct.SerialKeyOpens),
                             Analytics21.AdditionalOpens,
                             Analytics21.ConsumedOpens,
                             AnalyticsDetails21.OpensDetails,
                             System.Convert.ToInt32(CurrentProduct.SerialKeyWatchTime),
                             Analytics21.AdditionalWatchTime,
                             CurrentContent.DurationInSeconds,
                             Analytics21.ConsumedWatchTime,
                             this.AnalyticsDetails21.WatchTimeInSecondsDetails,
                             CurrentContent.ProductTotalAllowedDuration,
                             0,
                             System.Convert.ToInt32(CurrentProduct.SerialKeyEWatchTimeType)
                         );
                    //alert
                    if (this.ContentValidationTrackingModel.OpensBalanceTotal <= 0)
                    {
                        // With no opens left the user only sees the model's own title and message,
                        // Source is left unchanged and no server starts.
                        await Application.Current!.MainPage!.DisplayAlert(this.ContentValidationTrackingModel.OpensBalanceTotalTitle, this.ContentValidationTrackingModel.OpensBalanceTotalMessage, AppResources.Close);
                    }
                    else
                    {
                        var port = GetAvailablePort();

                        string url = "http://localhost:" + port + "/";

                        // StartNew with an async lambda returns a Task<Task>. Awaiting it only
                        // waits until the lambda first yields, normally inside RunAsync, so the
                        // server keeps running in the background while this method continues.
                        await Task.Factory.StartNew
                            (
                                async () =>
                                {
                                    // The using block disposes the server once RunAsync returns;
                                    // _server keeps the reference so OnPageDisappearing can
                                    // dispose it earlier.
                                    using (_server = new WebServer(HttpListenerMode.EmbedIO, url))
                                    {
                                        // The module answers requests under /stream with the file
                                        // path carried by the page request.
                                        _server.WithModule(new LocalVideoVaultModule(_containerService, "/stream", pageRequest.FilePath));
                                        await _server.RunAsync();
                                        await Task.Delay(1);
                                    }
                                }
                            );

                        // Points playback at the module's path on the local server.
                        this.Source = url + "stream";
                        //wait on local web server to come up...
                        await Task.Delay(100);

                        bitDeviceCoordinator.SetSecure("");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.Handle(ex);
        }
    }

    /// <summary>
    /// Replaces, rather than adds to, the stored watch time with the caller's value and stamps the
    /// end time, then saves the details record. It relies on AnalyticsDetails21 having been set by
    /// OnPageRequestChanged; any failure, including a null record, ends in the empty catch.
    /// </summary>
    public async void SaveAnalyticsDetailsAfter360SecondsInterval(long watchTimeInSeconds)
    {
        try
        {
            this.AnalyticsDetails21.WatchTimeInSecondsDetails = watchTimeInSeconds;
            this.AnalyticsDetails21.EndDateTimeDetails = DateTime.Now;

            int id = await _dataService.SaveAnalyticsDetails(this.AnalyticsDetails21);
            // Keeping the returned id on the record means the next call sends the same record with
            // its id already set.
            this.AnalyticsDetails21._Id = id;
        }
        catch (Exception ex)
        {

        }
    }


}
