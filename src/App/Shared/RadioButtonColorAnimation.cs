using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace App.Shared;
/// <summary>
/// Animation extensions for <see cref="RadioButton"/>
/// </summary>
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class RadioButtonColorAnimation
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
	public static Task<bool> AnimateTextColorAsync(this RadioButton view, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(view);
		ArgumentNullException.ThrowIfNull(color);
		
		var radioButton = view ?? throw new ArgumentException($"{nameof(view)} must be a {nameof(RadioButton)}", nameof(view));;
	
		radioButton.TextColor ??= Colors.Transparent;
		
		var animationTaskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();
			animation.Add(0, 1, CreateRedAnimation(radioButton, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(radioButton, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(radioButton, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(radioButton, color.Alpha));

			animation.Commit(view, "TextColorTo", rate, length, easing, (_, _) => animationTaskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			System.Diagnostics.Trace.WriteLine($"{exception.GetType().Name}: {typeof(RadioButtonColorAnimation).FullName}: {exception.Message}");
			animationTaskCompletionSource.SetResult(false);
		}

		return animationTaskCompletionSource.Task.WaitAsync(cancellationToken);
	}
	
	internal static Animation CreateRedAnimation(RadioButton radioButton, float @value) => new(propertyValue => radioButton.TextColor = radioButton.TextColor.WithRed(propertyValue), radioButton.TextColor.Red, @value);
	
	internal static Animation CreateGreenAnimation(RadioButton radioButton, float @value) => new(propertyValue => radioButton.TextColor = radioButton.TextColor.WithGreen(propertyValue), radioButton.TextColor.Green, @value);
	
	internal static Animation CreateBlueAnimation(RadioButton radioButton, float @value) => new(propertyValue => radioButton.TextColor = radioButton.TextColor.WithBlue(propertyValue), radioButton.TextColor.Blue, @value);
	
	internal static Animation CreateAlphaAnimation(RadioButton radioButton, float @value) => new(propertyValue => radioButton.TextColor = radioButton.TextColor.WithAlpha((float)propertyValue), radioButton.TextColor.Alpha, @value);
}
