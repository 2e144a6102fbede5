/*
 * Meters playback on an audio page with a one-second dispatcher timer that counts only the seconds
 * in which the media element is playing. Every 30 such seconds it adds watch time to three debit
 * counters on the view model's ContentValidationTrackingModel. If the product balance or the total
 * balance has run out, it pauses, shows an alert and removes the page. Every 360 playing seconds
 * it asks the view model to save analytics. Unloading the page notifies the view model, stops the
 * timer and disconnects the media handler.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.Input;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Maui.PageModels;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Maui.Views;

namespace App.Shared;

public partial class PlayAudioPage : ContentPage
{
    /// <summary>
    /// Counts ticks that found the player playing, not wall-clock seconds, so paused time never
    /// reaches the 30- and 360-tick thresholds.
    /// </summary>
    private int playingTicks;
    private long _currentProgressPositionStopWatchLog;
    private IDispatcherTimer dispatcherTimerForStopWatch;
    private readonly IRelayCommand reportCommand;

    public IRelayCommand ReportCommand => reportCommand;

    public PlayAudioPage(PlayVideoPageModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();
        InitiateStopWatch(dispatcherTimerForStopWatch);
    }

    public PlayVideoPageModel ViewModel => (PlayVideoPageModel)base.BindingContext;


    /// <summary>
    /// Creates the timer, stores it in the field so Unloaded and the tick handler can stop it, and
    /// starts it at once.
    /// </summary>
    private void InitiateStopWatch(IDispatcherTimer dispatcherTimerForStopWatch)
    {
        dispatcherTimerForStopWatch = this.dispatcherTimerForStopWatch = Application.Current.Dispatcher.CreateTimer();
        dispatcherTimerForStopWatch.Interval = TimeSpan.FromMilliseconds(1000);
        dispatcherTimerForStopWatch.Tick += (s, e) =>
        {
            if (mediaElement.CurrentState == MediaElementState.Playing)
            {
                _currentProgressPositionStopWatchLog = (long)(mediaElement.Position.TotalSeconds * 0.001);
                playingTicks++;
                // Runs before the 360-tick check, so at tick 360 the debit happens first, and a
                // balance stop returns before analytics are saved.
                if (playingTicks % 30 == 0)
                {
                    if (ViewModel.ContentValidationTrackingModel.EWatchTimeType == EWatchTimeType.PerSecond)
                    {
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += 30;
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += 30;
                    }
                    else
                    {
                        // Scales the 30 seconds by playback speed. For example, at speed 1.25 the
                        // result is 37.5, and Convert.ToInt32 rounds half to even, giving 38.
                        var timeToAddInBalanceWatch = Convert.ToInt32(30 * mediaElement.Speed);
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += timeToAddInBalanceWatch;
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += timeToAddInBalanceWatch;
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += timeToAddInBalanceWatch;
                    }

                    // The product balance only ends playback when the product has a positive hour
                    // credit; otherwise only the total balance check below applies.
                    if (ViewModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0 &&
                        ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
                    {
                        mediaElement.Pause();
                        Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle, "متوجه شدم");
                        // Teardown is queued on the main thread after the alert is shown. The
                        // source is cleared here so the player holds no media after the page is
                        // removed.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            mediaElement.Stop();
                            dispatcherTimerForStopWatch.Stop();
                            mediaElement.Source = "";

                            Navigation.RemovePage(this);
                        });
                        return;
                    }
                    if (ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
                    {
                        mediaElement.Pause();
                        Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalTitle, "متوجه شدم");
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            mediaElement.Stop();
                            dispatcherTimerForStopWatch.Stop();
                            Navigation.RemovePage(this);
                        });
                        return;
                    }
                }
                if (playingTicks % 360 == 0)
                {
                    ViewModel.SaveAnalyticsDetailsAfter360SecondsInterval(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
                }
            }
        };
        
        dispatcherTimerForStopWatch.Start();
    }

    /// <summary>
    /// Disconnecting the handler releases the native player. A page whose media element never got a
    /// handler skips that step.
    /// </summary>
    private void PlayAudioPage_Unloaded(object sender, EventArgs e)
    {
        ViewModel.OnPageDisappearing();
        dispatcherTimerForStopWatch.Stop();
        var mediaElementHandler = mediaElement.Handler;
        if (mediaElementHandler is null)
            return;
        mediaElementHandler.DisconnectHandler();
    }

    /// <summary>
    /// Stops playback before the default back navigation so audio does not keep playing after the
    /// page closes.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        mediaElement.Stop();
        return base.OnBackButtonPressed();
    }
}
