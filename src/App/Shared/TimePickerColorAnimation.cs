using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace App.Shared;
/// <summary>
/// Animation extensions for <see cref="TimePicker"/>
/// </summary>
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class TimePickerColorAnimation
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
	public static Task<bool> AnimateTextColorAsync(this TimePicker view, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(view);
		ArgumentNullException.ThrowIfNull(color);
		
		var timePicker = view ?? throw new ArgumentException($"{nameof(view)} must be a {nameof(TimePicker)}", nameof(view));;
	
		timePicker.TextColor ??= Colors.Transparent;
		
		var animationTaskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();
			animation.Add(0, 1, CreateRedAnimation(timePicker, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(timePicker, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(timePicker, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(timePicker, color.Alpha));

			animation.Commit(view, "TextColorTo", rate, length, easing, (_, _) => animationTaskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			System.Diagnostics.Trace.WriteLine($"{exception.GetType().Name}: {typeof(TimePickerColorAnimation).FullName}: {exception.Message}");
			animationTaskCompletionSource.SetResult(false);
		}

		return animationTaskCompletionSource.Task.WaitAsync(cancellationToken);
	}
	
	internal static Animation CreateRedAnimation(TimePicker timePicker, float @value) => new(propertyValue => timePicker.TextColor = timePicker.TextColor.WithRed(propertyValue), timePicker.TextColor.Red, @value);
	
	internal static Animation CreateGreenAnimation(TimePicker timePicker, float @value) => new(propertyValue => timePicker.TextColor = timePicker.TextColor.WithGreen(propertyValue), timePicker.TextColor.Green, @value);
	
	internal static Animation CreateBlueAnimation(TimePicker timePicker, float @value) => new(propertyValue => timePicker.TextColor = timePicker.TextColor.WithBlue(propertyValue), timePicker.TextColor.Blue, @value);
	
	internal static Animation CreateAlphaAnimation(TimePicker timePicker, float @value) => new(propertyValue => timePicker.TextColor = timePicker.TextColor.WithAlpha((float)propertyValue), timePicker.TextColor.Alpha, @value);
}
