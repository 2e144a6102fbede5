/*
 * Unit checks for small MAUI helpers: the value converters, the text colour animations, the URI
 * and port helpers, the native library resolver and the telemetry initializer. Most tests call the
 * helper directly. The animation test pushes a page through TestApp so the controls are on screen.
 * The telemetry test first touches TestApp.Services so the app is built before the initializer
 * reads device and version data.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using App.Shared;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Maui.Graphics;
using ObroZa.Client.Maui.Converters;
using ObroZa.Client.Maui.Enums;
using ObroZa.Client.Maui.Helpers;
using ObroZa.Client.Maui.Services;
using ObroZa.Client.Maui.Utils;

namespace ObroZa.Tests;

public class ConverterTests
{
    [Fact]
    public void FavoriteConvertersPickFilledOrOutline()
    {
        // True gives #FFC918 with the filled icon, and false gives #1C1B1F with the black outline
        // icon.
        Assert.Equal(Color.FromArgb("#FFC918"), new FavoriteIconColorConverter().Convert(true, typeof(Color), null!, CultureInfo.InvariantCulture));
        Assert.Equal(Color.FromArgb("#1C1B1F"), new FavoriteIconColorConverter().Convert(false, typeof(Color), null!, CultureInfo.InvariantCulture));
        Assert.Equal("favorite_fill_24x24.png", new FavoriteIconConverter().Convert(true, typeof(string), null!, CultureInfo.InvariantCulture));
        Assert.Equal("favorite_outline_black_24x24.png", new FavoriteIconConverter().Convert(false, typeof(string), null!, CultureInfo.InvariantCulture));
        Assert.Throws<NotImplementedException>(() => new FavoriteIconConverter().ConvertBack("x", typeof(bool), null!, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// None falls back to the same up arrow as Ascending, so only Descending yields the down arrow.
    /// </summary>
    [Theory]
    [InlineData(ListViewSortOptions.Ascending, "up_arrow")]
    [InlineData(ListViewSortOptions.Descending, "down_arrow")]
    [InlineData(ListViewSortOptions.None, "up_arrow")]
    public void SortImageFollowsTheSortOption(ListViewSortOptions option, string image) =>
        Assert.Equal(image, new ListViewBoolToSortImageConverter().Convert(option, typeof(string), null!, CultureInfo.InvariantCulture));
}

public class AnimationTests
{
    [Fact]
    public async Task TextColourAnimationsEndAtTheTargetColour()
    {
        var target = Color.FromRgba(0.2f, 0.4f, 0.6f, 0.8f);
        var picker = new Picker { TextColor = Colors.White };
        var radio = new RadioButton { TextColor = Colors.White };
        var search = new SearchBar { TextColor = Colors.White };
        var time = new TimePicker { TextColor = Colors.White };
        var page = new ContentPage { Content = new VerticalStackLayout { Children = { picker, radio, search, time } } };
        // The controls are placed on a pushed page before animating, and all four animations run
        // together with the same 100 ms length.
        await TestApp.Run(() => TestApp.Navigation.PushAsync(page));
        var done = await TestApp.Run(() => Task.WhenAll(picker.AnimateTextColorAsync(target, length: 100), radio.AnimateTextColorAsync(target, length: 100),
            search.AnimateTextColorAsync(target, length: 100), time.AnimateTextColorAsync(target, length: 100)));
        // Each animation task yields true when it ran to its end.
        Assert.All(await done, Assert.True);
        // The colours are compared as ARGB hex strings including alpha, so small float differences
        // left by interpolation do not fail the check.
        Assert.All(new[] { picker.TextColor, radio.TextColor, search.TextColor, time.TextColor }, color => Assert.Equal(target.ToArgbHex(true), color.ToArgbHex(true)));
        await TestApp.Reset();
    }
}

public class HelperTests
{
    [Fact]
    public void UriHelperJoinsPartsWithOneSlashAndFindsAnAddress()
    {
        Assert.Equal("http://host/a/b/c", UriHelper.CombineUri("http://host/", "/a\\", "b/", "/c"));
        // With no parts at all the result is an empty string.
        Assert.Equal("", UriHelper.CombineUri());
        Assert.True(IPAddress.TryParse(UriHelper.GetIpAddress(), out _));
    }

    [Fact]
    public void FreeTcpPortCanBeBound()
    {
        // The test is that starting a listener on the returned loopback port succeeds.
        var listener = new TcpListener(IPAddress.Loopback, LocalHttpHelper.FreeTcpPort());
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public void VaultResolverLoadsDottedNamesBesideTheAppOnly()
    {
        var assembly = typeof(NativeLibraryLoader).Assembly;
        // A name without a dot yields no handle. A dotted file name found beside the assembly
        // loads and exposes its export. A dotted name with no such file yields 0.
        Assert.Equal(0, NativeLibraryLoader.CBVaultImportResolver("CoreGraphicsStandIn", assembly, null));
        var handle = NativeLibraryLoader.CBVaultImportResolver("libCoreGraphicsStandIn.so", assembly, null);
        Assert.NotEqual(0, handle);
        Assert.NotEqual(0, NativeLibrary.GetExport(handle, "CGGetOnlineDisplayList"));
        Assert.Equal(0, NativeLibraryLoader.CBVaultImportResolver("missing.so", assembly, null));
    }

    [Fact]
    public void TelemetryCarriesSessionDeviceAndVersion()
    {
        // Touching Services builds the app, so that the initializer can read device and app info.
        _ = TestApp.Services;
        var initializer = new MauiTelemetryInitializer();
        var first = new TraceTelemetry();
        var second = new TraceTelemetry();
        initializer.Initialize(first);
        initializer.Initialize(second);
        Assert.NotEmpty(first.Context.Session.Id);
        // Items passed through the same initializer share its session id.
        Assert.Equal(first.Context.Session.Id, second.Context.Session.Id);
        Assert.Equal("MacCatalyst", first.Context.Device.OperatingSystem);
        Assert.Equal(AppInfo.Current.VersionString, first.Context.Component.Version);
        Assert.NotNull(first.Context.Session.IsFirst);
    }
}
