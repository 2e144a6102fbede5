/*
 * Shows a web view page bound to McqWebPageModel and keeps screen-security protection on only
 * while the page is visible. When the web view starts to navigate to a URL containing
 * "tut-cancel", the page asks the view model for a report and loads that as the new source.
 */
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;

namespace App.Shared;

public partial class McqWebPage : ContentPage
{
    private readonly IScreenSecurity _screenSecurity;

    public McqWebPage(IScreenSecurity screenSecurity, McqWebPageModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _screenSecurity = screenSecurity;
    }

    public McqWebPageModel ViewModel => (McqWebPageModel)base.BindingContext;

    /// <summary>
    /// Async void event handler, so any exception is caught here and dropped rather than escaping
    /// to the dispatcher. A null Url is treated as no match.
    /// </summary>
    private async void webView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        try
        {
            if (e.Url?.Contains("tut-cancel") ?? false)
            {
                webView.Source = await ViewModel.ShowReport();
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Protection is switched on in OnAppearing and off in OnDisappearing so each visit pairs one
    /// activate with one deactivate.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _screenSecurity.ActivateScreenSecurityProtection();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _screenSecurity.DeactivateScreenSecurityProtection();
    }
}
