/*
 * Plays video on demand with the same once-a-second watch-time metering as the video page. A
 * dispatcher timer counts playing ticks and debits three counters every 30 of them. It ends
 * playback when the product or total balance is used up, and every 360 ticks it starts an
 * analytics save on a background task. On disappearing, if at least 30 log seconds have been
 * debited since the last save, the page stamps and stores the log and details records through the
 * page model's local data service and resets the log counter. Player state changes are copied into
 * the page model, and screen protection follows appearing and disappearing.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;
using System.Threading.Tasks;

namespace App.Shared;

public partial class PlayVodPage : ContentPage
{
    /// <summary>
    /// Counts only ticks where the player reports Playing, so both block checks measure playing
    /// time rather than time on the page.
    /// </summary>
    int _playingTicks;
    long _cumulativeSeconds;
    private IDispatcherTimer _timer;
    IScreenSecurity _screenSecurity;
    private readonly IRelayCommand _backCommand;

    /// <summary>
    /// Assumes the binding context set in the constructor is still a PlayVodPageModel.
    /// </summary>
    public PlayVodPageModel PageModel => (PlayVodPageModel)BindingContext;
    public IRelayCommand BackCommand
    {
        get { return _backCommand; }
    }

    public PlayVodPage(IScreenSecurity screenSecurity, PlayVodPageModel vm)
    {
        InitializeComponent();

        _screenSecurity = screenSecurity;

        BindingContext = vm;

        // CreateTimer assigns the new timer to _timer, which OnNavigatedFrom stops when the page
        // is popped or replaced.
        CreateTimer(_timer);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _screenSecurity.ActivateScreenSecurityProtection();
    }

    /// <summary>
    /// Stops playback first, then returns the default back-button result unchanged.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        videoPlayer.Stop();
        return base.OnBackButtonPressed();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Abort is required here because sometimes immediately after turning orientation, we animate the video, but it should be terminated.
        this.AbortAnimation("ResizeVideo");

        // The following fix is for iOS only
        // After resizing the page, the video controller won't be shown sometimes.
        // This will hack it can get rerendered
        // More info about this bug: https://github.com/dotnet/maui/issues/21834
        videoPlayer.ShouldShowPlaybackControls = true;

        UpdateVideoDisplayedMetrics(width, height);
    }

    void UpdateVideoDisplayedMetrics(double width, double height)
    {
    }

    void CreateTimer(IDispatcherTimer timer)
    {
        timer = _timer = Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000);
        timer.Tick += (s, e) =>
        {
            if (videoPlayer.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
            {
                _cumulativeSeconds = (long)(videoPlayer.Position.TotalSeconds * 0.001);

                _playingTicks++;
                // Nothing is charged until the 30th playing tick, and each block is charged at
                // once in full.
                if (_playingTicks % 30 == 0)
                {
                    if (PageModel.ContentValidationTrackingModel.EWatchTimeType == EWatchTimeType.WatchTimeInMinutes)
                    {
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += 30;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += 30;
                    }
                    else
                    {
                        // At speed 2 a block debits 60 and at 0.5 it debits 15; halves round to
                        // even, so 1.25 gives 38.
                        int speedAdjustedDebit = Convert.ToInt32(30 * videoPlayer.Speed);
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += speedAdjustedDebit;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += speedAdjustedDebit;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += speedAdjustedDebit;
                    }
                    // The product check applies only when the product has hours of credit;
                    // otherwise only the total balance can end playback.
                    if (PageModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0
                        && PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
                    {
                        videoPlayer.Pause();
                        Application.Current.MainPage.DisplayAlert(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle, PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage, "Ok");
                        // The teardown is queued on the main thread, and the return skips the
                        // 360-tick save on the tick that ends playback.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            videoPlayer.Stop();
                            timer.Stop();
                            videoPlayer.Source = "";
                            Navigation.RemovePage(this);
                        });

                        return;
                    }
                    else if (PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
                    {
                        videoPlayer.Pause();
                        Application.Current.MainPage.DisplayAlert(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalTitle, PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage, "Ok");
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            videoPlayer.Stop();
                            timer.Stop();
                            Navigation.RemovePage(this);
                        });

                        return;
                    }
                }
                if (_playingTicks % 360 == 0)
                {
                    // Nothing awaits this task, so later ticks run no matter how far the save has
                    // got.
                    Task.Run(async () =>
                    {
                        await PageModel.SaveAnalyticsDetailsAfter360SecondsInterval(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
                    });
                }
            }
        };
        timer.Start();
    }

    void ContentPage_Disappearing(object sender, EventArgs e)
    {
        // Unregister the Element-to-Handler mapping
        if (videoPlayer.Handler is not null)
            videoPlayer.Handler.DisconnectHandler();
    }

    /// <summary>
    /// Leaving the page any way but by pushing another one over it ends its timer.
    /// </summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        if (args.NavigationType != NavigationType.Push)
            _timer.Stop();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Only 30 or more debited log seconds trigger a save. At speed 0.5 a block adds only 15,
        // so two blocks are needed before leaving records anything.
        if (PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog >= 30)
        {
            PageModel.AnalyticsLog21.EndedAt = DateTimeOffset.Now;
            PageModel.AnalyticsLog21.WatchDurationInSeconds = PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog;
            PageModel._localDataService.SaveAnalyticsLog(PageModel.AnalyticsLog21);
            // Each qualifying exit counts as one more open. The details watch time is overwritten
            // with the running analytics debit, not added to it.
            PageModel.AnalyticsDetails21.OpensDetails += 1;
            PageModel.AnalyticsDetails21.WatchTimeInSecondsDetails = PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails;
            PageModel.AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
            PageModel._localDataService.SaveAnalyticsDetails(PageModel.AnalyticsDetails21);

            // Only the log counter is reset, so the next exit logs just the seconds debited after
            // this one while the details debit keeps growing.
            PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog = 0;
        }
        // Protection is turned off after the analytics are saved, matching the activation in
        // OnAppearing.
        _screenSecurity.DeactivateScreenSecurityProtection();
    }

    void MediaElement_StateChanged(object sender, CommunityToolkit.Maui.Core.Primitives.MediaStateChangedEventArgs e)
    {
        // Only real state changes reach the page model, so an event repeating the same state
        // leaves it untouched.
        if (e.PreviousState != e.NewState)
            PageModel.MediaElementState = e.NewState;
    }
}
