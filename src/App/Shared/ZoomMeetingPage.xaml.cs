/*
 * Builds a Zoom web-client join URL and loads it into the page's web view. The meeting ID and
 * password arrive encrypted in the page request. They are AES-decrypted with a fixed key,
 * re-encrypted with CryptoHelper and URL-encoded. The stored user name and email are added to the
 * query string. The storage reads block synchronously inside the constructor.
 */
using System;
using Microsoft.Maui.Controls;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Authentication;

namespace App.Shared;

public partial class ZoomMeetingPage : ContentPage
{
    public ZoomMeetingPage(ShowPageRequest pageRequest, IStorageService storageService)
    {
        InitializeComponent();
        // If any step throws, the exception is swallowed and the web view's Source stays unset.
        try
        {
            BCCrypt crypt = new BCCrypt();
            string key = "<AES_KEY_PLACEHOLDER>";
            string zoomMeetingNumber = crypt.AESDecryption(pageRequest.ProductRetrive.EncZoomMeetingID, key, false);
            // The number is decrypted and then encrypted again with CryptoHelper, so the URL
            // carries the CryptoHelper form rather than the plain value.
            string encMeetingNumberApi = CryptoHelper.Encrypt(zoomMeetingNumber);

            string decZoomMeetingPassword = crypt.AESDecryption(pageRequest.ProductRetrive.EncZoomMeetingPassword, key, false);
            string encMeetingPasswordApi = CryptoHelper.Encrypt(decZoomMeetingPassword);

            // Every value is URL-encoded so reserved characters in the encrypted text, name or
            // email cannot break the query string.
            ZoomMeetingRequest meetingRequest = new ZoomMeetingRequest
            {
                MeetingNumber = System.Web.HttpUtility.UrlEncode(encMeetingNumberApi),
                MeetingPassword =  System.Web.HttpUtility.UrlEncode(encMeetingPasswordApi),
                MeetingName = System.Web.HttpUtility.UrlEncode(storageService.GetItem("UserName").GetAwaiter().GetResult()),
                MeetingEmail =  System.Web.HttpUtility.UrlEncode(storageService.GetItem("useremail").GetAwaiter().GetResult())
            };

            // The meeting number goes in the path, and the password, name and email go into the
            // pwd, uname and email parameters.
            string url = string.Format("https://zoom.us/j/{0}?pwd={1}&wc=1&uname={2}&email={3}&role=0", meetingRequest.MeetingNumber, meetingRequest.MeetingPassword, meetingRequest.MeetingName, meetingRequest.MeetingEmail);
            // Assigning a string converts it implicitly to a URL web view source.
            zoomWebView.Source = url;

        }
        catch (Exception ex)
        {
           
        }
    }
}
