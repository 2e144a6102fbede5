/*
 * Bootstraps the Mac Catalyst app by building the MAUI app and handling push notification setup.
 * At launch, if the push service reports that notifications are supported, it asks the user for
 * alert, badge and sound permission. The system then calls back either with a device token, which
 * is stored on the push service as hex before RegisterDevice is awaited, or with an error.
 * Failures from both paths go to the shared exception handler.
 */
using System;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using UIKit;
using UserNotifications;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Platforms.MacCatalyst.Services;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        protected override MauiApp CreateMauiApp()
        {
            return MauiProgram.CreateMauiApp();
        }
        
        /// <summary>
        /// Looked up from the app's service container on every access instead of being cached in a
        /// field.
        /// </summary>
        private IPushNotificationService pushNotificationService => IPlatformApplication.Current.Services.GetRequiredService<IPushNotificationService>();
        
        [Export ("application:didFinishLaunchingWithOptions:")]
        public override bool FinishedLaunching (UIApplication application, NSDictionary launchOptions)
        {
            if (pushNotificationService.NotificationsSupported)
            {
                // The authorization callback is not assumed to run on the main thread, so the
                // UIKit calls inside it are dispatched there.
                UNUserNotificationCenter.Current.RequestAuthorization(UNAuthorizationOptions.Alert | UNAuthorizationOptions.Badge | UNAuthorizationOptions.Sound, (bool granted, NSError error) =>
                {
                    // Registration and the delegate are set up only when access is granted and no
                    // error came back; otherwise nothing further happens.
                    if (granted && error is null)
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            UIApplication.SharedApplication.RegisterForRemoteNotifications();
                            UNUserNotificationCenter.Current.Delegate = new AppUNUserNotificationCenterDelegate();
                        });
                });
            }

            var screenCaptureService = new ScreenCaptureService();
            
            return base.FinishedLaunching (application, launchOptions);
        }

        [Export ("application:didRegisterForRemoteNotificationsWithDeviceToken:")]
        async public void RegisteredForRemoteNotifications(UIApplication application, NSData deviceToken)
        {
            try
            {
                pushNotificationService.Token = deviceToken.ToHexString();

                await pushNotificationService.RegisterDevice();
            }
            catch (Exception exception)
            {
                IPlatformApplication.Current.Services.GetRequiredService<IExceptionHandler>().Handle(exception);
            }
        }

        [Export ("application:didFailToRegisterForRemoteNotificationsWithError:")]
        public void FailedToRegisterForRemoteNotifications(UIApplication application, NSError error)
        {
            // The native error's description is wrapped in an InvalidOperationException so it
            // takes the same handler path as token registration failures.
            IPlatformApplication.Current.Services.GetRequiredService<IExceptionHandler>().Handle(new InvalidOperationException(error.Description.ToString()));
        }
    }
}
