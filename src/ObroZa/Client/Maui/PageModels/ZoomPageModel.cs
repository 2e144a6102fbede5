/*
 * Backs a MAUI page that shows a Zoom meeting in a WebView. When a new page request is assigned,
 * it copies the product data and decrypts the meeting number and password with a fixed salt. It
 * then fills the meeting request with the user name and email held in storage. The WebView
 * commands handle back, forward and reload, and the navigated handler clears the loading flag that
 * the page-request handler sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObroZa.Client.Core.Services.Contracts;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Client.Core.Services;
using CommunityToolkit.Mvvm.Input;
using ObroZa.Client.Maui.Utils;

namespace ObroZa.Client.Maui.PageModels
{
    public partial class ZoomPageModel : ObservableObject
    {
        [AutoInject] private readonly IBitDeviceCoordinator deviceService = default!;

        [AutoInject] private readonly IBitDeviceCoordinator deviceCoordinator = default!;
        [AutoInject] private readonly IStorageService storageService = default!;

        [ObservableProperty] public RioProductDto selectedProduct;
        [ObservableProperty] public ProductRetriveDto selectedProductRetrieve;

        [ObservableProperty] ZoomMeetingRequest meetingRequest = new();

        [ObservableProperty] private ShowPageRequest pageRequest;

        [ObservableProperty]
        public bool isLoading;

        [RelayCommand]
        private async Task WebViewNavigated(WebNavigatedEventArgs args)
        {
            // Loading is cleared before the result check so the indicator stops even when
            // navigation fails.
            IsLoading = false;

            if (args.Result != WebNavigationResult.Success)
            {
                await Application.Current.MainPage.DisplayAlert("Loading Completion Result!", $"{args.Result}", "Ok");
                return;
            }
        }
        [RelayCommand]
        private void NavigateBack(WebView webView)
        {
            // Checking CanGoBack first makes the command do nothing when there is no history.
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
        }
        [RelayCommand]
        private void NavigateForward(WebView webView)
        {
            if (webView.CanGoForward)
            {
                webView.GoForward();
            }
        }
        [RelayCommand]
        private void RefreshPage(WebView webView)
        {
            webView.Reload();
        }

        /// <summary>
        /// The returned string is the key passed to both AESDecryption calls below.
        /// </summary>
        private string GetSaltText()
        {
            return "YOUR_SALT_TEXT";
        }

        [RelayCommand]
        async partial void OnPageRequestChanging(ShowPageRequest value)
        {
            string saltText = GetSaltText();

            try
            {
                if (value != null)
                {
                    IsLoading = true;
                    SelectedProduct = value.Product;
                    SelectedProductRetrieve = value.ProductRetrive;

                    BCCrypt crypt = new BCCrypt();
                    string meetingNumber = crypt.AESDecryption(SelectedProductRetrieve.EncZoomMeetingID, saltText, false);
                    string meetingPassword = crypt.AESDecryption(SelectedProductRetrieve.EncZoomMeetingPassword, saltText, false);

                   
                    MeetingRequest.MeetingNumber = meetingNumber;
                    MeetingRequest.MeetingPassword = meetingPassword;

                    // These storage reads run only after both decryptions succeed, since an
                    // exception jumps straight to the catch block.
                    MeetingRequest.MeetingName = await storageService.GetItem("bit-realName");

                    MeetingRequest.MeetingEmail = await storageService.GetItem("bit-email");

                    deviceService.SetSecure("");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including decryption or storage errors, is shown as an alert;
                // IsLoading is not reset here.
                await Application.Current.MainPage.DisplayAlert("Arise an Exception", ex.Message, "Ok");
            }
        }
    }
}
