/*
 * Hosts a Blazor web view for a Zoom meeting. The page model's meeting request is passed to the
 * root component as its Meeting parameter. WebKit is configured so media plays inline without a
 * user gesture.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;
using ObroZa.Client.Maui.PageModels;

namespace App.Shared;

public partial class ZoomPage : ContentPage
{
    public ZoomPage(ZoomPageModel zoomPageModel)
    {
        // BindingContext is set first so that ViewModel is already available when the web view
        // events fire.
        this.BindingContext = zoomPageModel;
        InitializeComponent();

        // The handlers are attached after InitializeComponent, because blazorWebView is created
        // there.
        blazorWebView.BlazorWebViewInitializing += BlazorWebView_Initializing;
        blazorWebView.BlazorWebViewInitialized += BlazorWebView_Initialized; 
    }
    public ZoomPageModel ViewModel => (ZoomPageModel)BindingContext;
   
    private void BlazorWebView_Initialized(object sender, BlazorWebViewInitializedEventArgs e)
    {
        // The "Meeting" key must match a parameter name on the root component.
        rootComponent.Parameters = new Dictionary<string, object?>()
        {   { "Meeting", ViewModel.MeetingRequest },     
        };
    }

    private void BlazorWebView_Initializing(object sender, BlazorWebViewInitializingEventArgs e)
    {
        e.Configuration.AllowsInlineMediaPlayback = true;
        // None means no audio or video type needs a user tap before playback.
        e.Configuration.MediaTypesRequiringUserActionForPlayback =
            WebKit.WKAudiovisualMediaTypes.None;
    }

}
