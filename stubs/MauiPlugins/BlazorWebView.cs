// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: a BlazorWebView that renders nothing. When the host
// gives it its handler, the handler's mapper runs on a stand-in WKWebView and the view raises its initializing and
// initialized events, so the page's handlers run.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using WebKit;

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>
    /// AddMauiBlazorWebView registers BlazorWebViewHandler as a keyed transient under the
    /// BlazorWebView type, along with a script runtime whose every call fails. The view's events
    /// fire from ConnectHandler after the base handler connects, initializing before initialized.
    /// </summary>
    public sealed class BlazorWebViewInitializingEventArgs : EventArgs
    {
        public required WKWebViewConfiguration Configuration { get; init; }
    }

    public sealed class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public required WKWebView WebView { get; init; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
        public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        internal void Initialize(WKWebView webView)
        {
            BlazorWebViewInitializing?.Invoke(this, new() { Configuration = webView.Configuration });
            BlazorWebViewInitialized?.Invoke(this, new() { WebView = webView });
        }
    }

    public class BlazorWebViewHandler() : ViewHandler<BlazorWebView, WKWebView>(BlazorWebViewMapper)
    {
        public static readonly PropertyMapper<BlazorWebView, BlazorWebViewHandler> BlazorWebViewMapper = new(ViewMapper);

        protected override WKWebView CreatePlatformView() => new();

        protected override void ConnectHandler(WKWebView platformView)
        {
            base.ConnectHandler(platformView);
            VirtualView.Initialize(platformView);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services
            .AddKeyedTransient<IElementHandler, BlazorWebViewHandler>(typeof(BlazorWebView))
            .AddSingleton<Microsoft.JSInterop.IJSRuntime, NoScriptRuntime>();

        /// <summary>No web view runs scripts here: every call fails.</summary>
        sealed class NoScriptRuntime : Microsoft.JSInterop.IJSRuntime
        {
            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
                ValueTask.FromException<TValue>(new InvalidOperationException($"No web view runs '{identifier}' here."));

            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
        }

        /// <summary>
        /// Registers nothing, whereas the real extension enables developer tools on the web view.
        /// </summary>
        public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services) => services;
    }
}
