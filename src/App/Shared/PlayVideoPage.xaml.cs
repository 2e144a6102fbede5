/*
 * Plays a video and, while it plays, meters watch time against the page model's tracking values
 * once a second. The constructor creates a dispatcher timer that counts only ticks where the
 * player reports Playing. Every 30 of those ticks it adds a debit to three counters, then ends
 * playback and removes the page if the product balance or the total balance is used up. Every 360
 * playing ticks it passes the analytics debit to the page model to save. Screen protection is on
 * while the page is shown, and the timer stops when the page is left by anything but a push.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;

namespace App.Shared;

public partial class PlayVideoPage : ContentPage
{
    /// <summary>
    /// Counts timer ticks seen while the player is Playing, not wall-clock seconds, so paused or
    /// buffering time never moves the 30- and 360-tick checks.
    /// </summary>
    int _playingTicks;
    long _cumulativeSeconds;
    private IDispatcherTimer _timer;
    IScreenSecurity _screenSecurity;
    private readonly IRelayCommand _backCommand;
    /// <summary>
    /// Casts the binding context set in the constructor, so it assumes that context is still a
    /// PlayVideoPageModel.
    /// </summary>
    public PlayVideoPageModel PageModel => (PlayVideoPageModel)BindingContext;
    public IRelayCommand BackCommand
    {
        get { return _backCommand; }
    }

    public PlayVideoPage(IScreenSecurity screenSecurity, PlayVideoPageModel vm)
	{
		InitializeComponent();

        _screenSecurity = screenSecurity;

        BindingContext = vm;
        
        // CreateTimer stores the new timer in _timer itself, which is the instance OnNavigatedFrom
        // later stops.
        CreateTimer(_timer);
    }

    void CreateTimer(IDispatcherTimer timer)
    {
        timer = _timer = Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000);
        timer.Tick +=(s, e) =>
        {
            if (videoPlayer.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
            {
                _cumulativeSeconds = (long)(videoPlayer.Position.TotalSeconds * 0.001);

                _playingTicks++;
                // Debits come in 30-second blocks, so nothing is charged until the 30th playing
                // tick: stopping after 29 playing ticks adds nothing.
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
                        // At speed 1.5 this debits 45 per block; Convert.ToInt32 rounds halves to
                        // even, so speed 1.25 gives 37.5, rounded to 38, and 0.75 gives 22.5,
                        // rounded to 22.
                        int speedAdjustedDebit = Convert.ToInt32(30 * videoPlayer.Speed);
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += speedAdjustedDebit;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += speedAdjustedDebit;
                        PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += speedAdjustedDebit;
                    }
                    // The product balance decides only when the product has hours of credit;
                    // otherwise the total balance decides. Both are read after this block's debits
                    // were added.
                    if (PageModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0
                        && PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
                    {
                        videoPlayer.Pause();
                        Application.Current.MainPage.DisplayAlert(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle, PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage, "Ok");
                        // Stopping, clearing the source and removing the page are queued on the
                        // main thread. The return below also skips the 360-tick save for this
                        // tick.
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
                // Since 360 is a multiple of 30, this tick has already passed the debit block
                // above, so the saved value includes this block's debit.
                if (_playingTicks % 360 == 0)
                {
                    PageModel.SaveAnalyticsDetailsAfter360SecondsInterval(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
                }
            }
        };
        timer.Start();
    }

    void ContentPage_Disappearing(object sender, EventArgs e)
    {
        PageModel.OnPageDisappearing();
        
        // Unregister the Element-to-Handler mapping
        if (videoPlayer.Handler is not null)
            videoPlayer.Handler.DisconnectHandler();
    }

    protected override bool OnBackButtonPressed()
    {
        videoPlayer.Stop();
        return base.OnBackButtonPressed();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Protection stays on only while the page is shown; OnDisappearing turns it off again.
        _screenSecurity.ActivateScreenSecurityProtection();
    }

    /// <summary>
    /// Leaving the page any way but by pushing another one over it ends its timer.
    /// </summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // After a push this page stays on the stack and its timer keeps ticking, but it debits
        // nothing unless the player is Playing.
        if (args.NavigationType != NavigationType.Push)
            _timer.Stop();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _screenSecurity.DeactivateScreenSecurityProtection();
    }
}
