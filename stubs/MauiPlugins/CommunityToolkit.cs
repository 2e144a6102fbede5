// Stand-in for the parts of CommunityToolkit.Maui the app uses: the colour extensions (real), the folder picker
// (answered on the host's console) and MediaElement (a player that decodes no media).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class ColorConversionExtensions
    {
        public static Color WithRed(this Color color, double red) => new((float)red, color.Green, color.Blue, color.Alpha);
        public static Color WithGreen(this Color color, double green) => new(color.Red, (float)green, color.Blue, color.Alpha);
        public static Color WithBlue(this Color color, double blue) => new(color.Red, color.Green, (float)blue, color.Alpha);
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public record Folder(string Path, string Name);

    public record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public interface IFolderPicker
    {
        Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken);
    }

    /// <summary>The folder's path is typed on the console; an empty line or a missing folder fails the pick.</summary>
    public sealed class FolderPicker : IFolderPicker
    {
        public static IFolderPicker Default { get; } = new FolderPicker();

        public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken)
        {
            var path = await UIKit.ConsoleDialog.AskAsync("PICK FOLDER:").WaitAsync(cancellationToken);
            return Directory.Exists(path)
                ? new(new Folder(Path.GetFullPath(path), Path.GetFileName(Path.GetFullPath(path))), null)
                : new(null, new DirectoryNotFoundException($"No folder was picked: '{path}'"));
        }
    }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum MediaElementState { None, Opening, Buffering, Playing, Paused, Stopped, Failed }

    public sealed class MediaStateChangedEventArgs(MediaElementState previousState, MediaElementState newState) : EventArgs
    {
        public MediaElementState PreviousState { get; } = previousState;
        public MediaElementState NewState { get; } = newState;
    }
}

namespace CommunityToolkit.Maui.Views
{
    using CommunityToolkit.Maui.Core.Primitives;

    /// <summary>A player without a device: it keeps its source, state, position and speed, and decodes nothing.</summary>
    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(string), typeof(MediaElement));
        public static readonly BindableProperty CurrentStateProperty = BindableProperty.Create(nameof(CurrentState), typeof(MediaElementState), typeof(MediaElement), MediaElementState.None,
            propertyChanged: (bindable, oldValue, newValue) => ((MediaElement)bindable).StateChanged?.Invoke(bindable, new((MediaElementState)oldValue, (MediaElementState)newValue)));
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(MediaElement), TimeSpan.Zero);
        public static readonly BindableProperty SpeedProperty = BindableProperty.Create(nameof(Speed), typeof(double), typeof(MediaElement), 1.0);
        public static readonly BindableProperty ShouldShowPlaybackControlsProperty = BindableProperty.Create(nameof(ShouldShowPlaybackControls), typeof(bool), typeof(MediaElement), true);

        public event EventHandler<MediaStateChangedEventArgs>? StateChanged;

        public string? Source { get => (string?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public MediaElementState CurrentState { get => (MediaElementState)GetValue(CurrentStateProperty); private set => SetValue(CurrentStateProperty, value); }
        public TimeSpan Position { get => (TimeSpan)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }
        public bool ShouldShowPlaybackControls { get => (bool)GetValue(ShouldShowPlaybackControlsProperty); set => SetValue(ShouldShowPlaybackControlsProperty, value); }

        /// <summary>
        /// The state changes at once and Position never advances, whereas the toolkit's
        /// MediaElement plays the source and moves Position as it plays.
        /// </summary>
        public void Play() => CurrentState = string.IsNullOrEmpty(Source) ? MediaElementState.Failed : MediaElementState.Playing;
        public void Pause() => CurrentState = MediaElementState.Paused;

        public void Stop()
        {
            CurrentState = MediaElementState.Stopped;
            Position = TimeSpan.Zero;
        }
    }
}
