using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace App.Shared;
/// <summary>
/// Animation extensions for <see cref="Picker"/>
/// </summary>
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class PickerColorAnimation
{
	/// <summary>
	/// TextColorToAsync Animation
	/// </summary>
	/// <param name="view">Object to apply Animation on</param>
	/// <param name="easing">Easing to run this animation with</param>
	/// <param name="length">Desired length of animation, in milliseconds. Defaults to 250.</param>
	/// <param name="rate">Timeout between frames, in milliseconds. Defaults to 16.</param>
	/// <param name="cancellationToken">Animation Cancellation Token</param>
	///<returns><see cref="Task"/> containing whether or not the animation completed successfully.</returns>
	public static Task<bool> AnimateTextColorAsync(this Picker view, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(view);
		ArgumentNullException.ThrowIfNull(color);
		
		var picker = view ?? throw new ArgumentException($"{nameof(view)} must be a {nameof(Picker)}", nameof(view));;
	
		picker.TextColor ??= Colors.Transparent;
		
		var animationTaskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();
			animation.Add(0, 1, CreateRedAnimation(picker, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(picker, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(picker, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(picker, color.Alpha));

			animation.Commit(view, "TextColorTo", rate, length, easing, (_, _) => animationTaskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			System.Diagnostics.Trace.WriteLine($"{exception.GetType().Name}: {typeof(PickerColorAnimation).FullName}: {exception.Message}");
			animationTaskCompletionSource.SetResult(false);
		}

		return animationTaskCompletionSource.Task.WaitAsync(cancellationToken);
	}
	
	internal static Animation CreateRedAnimation(Picker picker, float @value) => new(propertyValue => picker.TextColor = picker.TextColor.WithRed(propertyValue), picker.TextColor.Red, @value);
	
	internal static Animation CreateGreenAnimation(Picker picker, float @value) => new(propertyValue => picker.TextColor = picker.TextColor.WithGreen(propertyValue), picker.TextColor.Green, @value);
	
	internal static Animation CreateBlueAnimation(Picker picker, float @value) => new(propertyValue => picker.TextColor = picker.TextColor.WithBlue(propertyValue), picker.TextColor.Blue, @value);
	
	internal static Animation CreateAlphaAnimation(Picker picker, float @value) => new(propertyValue => picker.TextColor = picker.TextColor.WithAlpha((float)propertyValue), picker.TextColor.Alpha, @value);
}
