/*
 * Shows the content player page with screen-capture protection switched on while the page is
 * visible. When the page is hidden, it asks the view model to close the player and then switches
 * protection off.
 */
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;

namespace App.Shared;

public partial class ShowHtmlPage : ContentPage
{
    IScreenSecurity screenSecurity;
    public ShowHtmlPage(IScreenSecurity screenSecurity, ContentPlayerViewModel vm)
    {
        InitializeComponent();

        this.screenSecurity = screenSecurity;

        BindingContext = vm;
    }	
    /// <summary>
    /// This constructor gets IScreenSecurity from the app's service container instead of a
    /// parameter; GetRequiredService throws if no implementation is registered.
    /// </summary>
    public ShowHtmlPage(ContentPlayerViewModel viewModel)
    {
        BindingContext = viewModel;
        screenSecurity = IPlatformApplication.Current!.Services.GetRequiredService<IScreenSecurity>();

        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        this.screenSecurity.ActivateScreenSecurityProtection();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // The returned task is not awaited, so protection is deactivated without waiting for the
        // player to finish closing.
        ViewModel.CloseFilePlayerAsync();
        this.screenSecurity.DeactivateScreenSecurityProtection();
    }

    /// <summary>
    /// The cast throws if BindingContext has been replaced with another type.
    /// </summary>
    public ContentPlayerViewModel ViewModel => (ContentPlayerViewModel)BindingContext;
}
