/*
 * Drives a video-on-demand playback page. Setting PageRequest copies its product and content into
 * CurrentProduct and CurrentContent. ShowVoD then loads or creates the local analytics records and
 * builds a ContentValidationTrackingModel from the open and watch-time allowances. If a balance is
 * used up it shows an alert and returns an empty string; otherwise it fetches the stream address
 * into VideoSource. Disappearing and SaveAnalyticsDetailsAfter360SecondsInterval work on the
 * records ShowVoD creates, so they must run after it. ClosePage clears the source, navigates back
 * and closes the container.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Controllers;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Resources.Languages;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Content;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Client.Maui.PageModels;

public partial class PlayVodPageModel : ObservableObject
{
    [AutoInject] private IExceptionHandler exceptionHandler { get; set; } = default!;
    [AutoInject] public readonly IDataService _localDataService;
    [AutoInject] private readonly IAuthTokenProvider _tokenProvider = default!;
    [AutoInject] private readonly IProductService _productService = default!;
    [AutoInject] public readonly IStorageService _settingsService;
    [AutoInject] private readonly IBitDeviceCoordinator _deviceService = default!;
    [AutoInject] private readonly IContentService _contentService = default!;
    [AutoInject] private IContentController _contentController = default!;
    [AutoInject] public readonly IContainerService _containerService;
    /// <summary>
    /// Null until ShowVoD assigns it; it supplies the additional and consumed opens and watch time
    /// for the balance calculation.
    /// </summary>
    public Analytics21 Analytics21 { get; set; }
    public AnalyticsDetails21 AnalyticsDetails21 { get; set; }
    public AnalyticsLog21 AnalyticsLog21 { get; set; }
    /// <summary>
    /// Built by ShowVoD from product, content and analytics values; Disappearing reads and resets
    /// its analytics-log debit.
    /// </summary>
    public ContentValidationTrackingModel ContentValidationTrackingModel { get; set; }
    /// <summary>
    /// Changing this generated property runs OnPageRequestChanged, which fills CurrentProduct and
    /// CurrentContent.
    /// </summary>
    [ObservableProperty] ShowPageRequest _pageRequest = default!;
    [ObservableProperty] public RioProductDto currentProduct;

    /// <summary>
    /// Changes run OnMediaElementStateChanged, which currently takes no action for any state.
    /// </summary>
    [ObservableProperty] public MediaElementState mediaElementState;
    [ObservableProperty] RioContentDto _currentContent = default!;

    //Model properties
    public string source;

    /// <summary>
    /// SetProperty raises change notification, so bindings see the stream address ShowVoD assigns
    /// and the empty string ClosePage sets.
    /// </summary>
    public string VideoSource
    {
        get => source;
        set => SetProperty(ref source, value);
    }

    public PlayVodPageModel()
    {
    }

    #region Partial methods

    partial void OnPageRequestChanged(ShowPageRequest? value)
    {
        // A null request is ignored, so the previous product and content stay in place.
        if (value == null)
        {
            return;
        }
        CurrentProduct = value.Product;
        CurrentContent = value.Content;

    }

    #region property changing

    partial void OnMediaElementStateChanged(MediaElementState value)
    {
        // Every branch, including default, only breaks, so a state change has no effect beyond the
        // property notification.
        switch (value)
        {
            case MediaElementState.None:
                break;
            case MediaElementState.Opening:
                break;
            case MediaElementState.Buffering:
                break;
            case MediaElementState.Playing:
                break;
            case MediaElementState.Paused:
                break;
            case MediaElementState.Stopped:
                break;
            case MediaElementState.Failed:
                break;
            default:
                break;
        }
    }

    #endregion

    #endregion

    /// <summary>
    /// Overwrites the stored watch time with the value passed in and stamps the end time before
    /// saving. The id returned by the save is kept on the same object.
    /// </summary>
    public async Task SaveAnalyticsDetailsAfter360SecondsInterval(Int64 watchTimeInSeconds)
    {
        AnalyticsDetails21.WatchTimeInSecondsDetails = watchTimeInSeconds;
        AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;

        AnalyticsDetails21._Id = await _localDataService.SaveAnalyticsDetails(AnalyticsDetails21);
    }

    public async Task<string> ShowVoD()
    {
        // Both analytics lookups use the same key: content id, product id, the principal id read
        // from settings, and the activation id (CurrentProduct.Id).
        Analytics21 = await _localDataService.GetAnalytics21ById(
                Convert.ToInt32(CurrentContent.Id.Value)
                , Convert.ToInt32(CurrentProduct.ProductId)
                , Convert.ToInt32(await _settingsService.GetItem(AppConstants.SETTINGS_PRINCIPALID_KEYNAME))
                , CurrentProduct.Id);
        // No stored record means a default Analytics21 is used, so its additional and consumed
        // values are whatever the type defaults to.
        if (Analytics21 == null)
        {
            Analytics21 = new();
        }


        AnalyticsDetails21 = await _localDataService.GetAnalyticsDetailsById(
            Convert.ToInt32(CurrentContent.Id.Value),
            Convert.ToInt32(CurrentProduct.ProductId),
            Convert.ToInt32(await _settingsService.GetItem(AppConstants.SETTINGS_PRINCIPALID_KEYNAME)),
            CurrentProduct.Id
            );
        // A first viewing starts with zero opens and zero watch time, and the start time is set to
        // now.
        if (AnalyticsDetails21 == null)
        {
            AnalyticsDetails21 = new AnalyticsDetails21()
            {
                ContentId = CurrentContent.Id.Value,
                TenantId = Convert.ToInt32(CurrentProduct.TenantId),
                UserId = Convert.ToInt32(await _settingsService.GetItem(AppConstants.SETTINGS_PRINCIPALID_KEYNAME)),
                ProductId = CurrentContent.ProductId,
                ActivationId = CurrentProduct.Id,
                OpensDetails = 0,
                SyncId = Guid.Empty,
                WatchTimeInSecondsDetails = 0,
                StartDateTimeDetails = DateTimeOffset.Now,
            };
        }



        string deviceType = await _deviceService.GetDeviceType();
        bool isRunningOnLaptop = await _deviceService.IsRunningOnLaptop();
        // The laptop check alone decides the label: true gives the desktop text and false gives
        // the mobile text.
        string deviceIdeom = isRunningOnLaptop ? AppResources.desktop : AppResources.mobile;
        // Each call starts a fresh, unsynced log entry. Its EndedAt and WatchDurationInSeconds are
        // filled in later by Disappearing.
        AnalyticsLog21 = new AnalyticsLog21()
        {
            ContentId = Convert.ToInt32(CurrentContent.Id.Value),
            ActivationId = CurrentProduct.Id,
            ContentKey = CurrentContent.ContentKey,
            UserId = Convert.ToInt32(await _settingsService.GetItem(AppConstants.SETTINGS_PRINCIPALID_KEYNAME)),
            ProductId = CurrentContent.ProductId,
            TenantId = Convert.ToInt32(CurrentProduct.TenantId),
            StartedAt = DateTimeOffset.Now,
            DeviceName = Environment.MachineName,
            DeviceIdeom = deviceIdeom,
            DeviceType = deviceType,
            Sync = false,
            SyncId = Guid.Empty,
            SyncDate = DateTimeOffset.MinValue,
            PublicIpAddress = UriHelper.GetIpAddress()
        };

        // Watch time already debited for this activation across the play logs, passed to the
        // tracking model as its own argument.
        Int64 watchTimeInSecondsDebitFromAnalyticsPlaylog = await _localDataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);

        // Arguments are positional, so their order must match the constructor exactly: open
        // allowances first, then watch-time figures, then the watch-time type.
        ContentValidationTrackingModel = new ContentValidationTrackingModel(Convert.ToInt64(CurrentProduct.SerialKeyOpens)
            , Analytics21.AdditionalOpens
            , Analytics21.ConsumedOpens
            , AnalyticsDetails21.OpensDetails
            , CurrentProduct.SerialKeyWatchTime
            , Analytics21.AdditionalWatchTime
            , CurrentContent.DurationInSeconds
            , Analytics21.ConsumedWatchTime
            , AnalyticsDetails21.WatchTimeInSecondsDetails
            , CurrentContent.ProductTotalAllowedDuration
            , watchTimeInSecondsDebitFromAnalyticsPlaylog
            , CurrentProduct.SerialKeyEWatchTimeType
        );

       

        // Opens are checked before watch time, so when both are exhausted only the opens alert is
        // shown.
        if (ContentValidationTrackingModel.OpensBalanceTotal <= 0)
        {
            await Application.Current.MainPage.DisplayAlert(AppResources.no_more_opens_for_product_footnote, ContentValidationTrackingModel.OpensBalanceTotalMessage, AppResources.ok);

            // An empty string tells the caller there is nothing to play.
            return string.Empty;

        }
        else if (ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
        {
            await Application.Current.MainPage.DisplayAlert(AppResources.no_more_playing_for_product_footnote, ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage, AppResources.ok);

            return string.Empty;
        }
        else
        {
            // The stream is requested by activation, content and device key.
            var requestDto = new Vod()
            {
                ActivationId = CurrentProduct.Id,
                ContentId = CurrentContent.Id,
                DeviceKey = AppConstants.DeviceKey,
            };
            var token = await _tokenProvider.GetAccessTokenAsync();

            // Assigning through VideoSource raises the change notification for the player binding.
            VideoSource = await _contentController.Retrieve2(requestDto);

            await Task.Delay(100);
            await _deviceService.SetSecure(string.Empty);

            return VideoSource;
        }




    }

    /// <summary>
    /// Saves only once the log debit reaches 30 seconds. For example, with a debit of 45 the opens
    /// count goes up by one, the details take the details debit as watch time, the log records 45
    /// seconds, and the debit is reset to 0. With a debit of 20 nothing is saved.
    /// </summary>
    public void Disappearing()
    {
        if (ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog >= 30)
        {
            AnalyticsDetails21.OpensDetails = AnalyticsDetails21.OpensDetails + 1;

            AnalyticsLog21.EndedAt = DateTimeOffset.Now;
            AnalyticsDetails21.WatchTimeInSecondsDetails = ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails;
            AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;

            _localDataService.SaveAnalyticsDetails(AnalyticsDetails21);

            AnalyticsLog21.WatchDurationInSeconds = ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog;

            _localDataService.SaveAnalyticsLog(AnalyticsLog21);

            // Resetting the debit stops a repeated call, with no new watching, from counting
            // another open or saving the same log again.
            ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog = 0;
        }
    }

    /// <summary>
    /// RelayCommand exposes this method as ClosePageCommand for binding.
    /// </summary>
    [RelayCommand]
    public async Task ClosePage()
    {
        // The bound source is cleared before navigating back, and the container is closed only
        // after PopAsync completes.
        VideoSource = string.Empty;
        await Application.Current.MainPage.Navigation.PopAsync();
        _containerService.Close(false);
    }
}
