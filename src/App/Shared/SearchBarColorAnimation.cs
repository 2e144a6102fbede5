using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace App.Shared;
/// <summary>
/// Animation extensions for <see cref="SearchBar"/>
/// </summary>
[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
[ExcludeFromCodeCoverage]
internal static class SearchBarColorAnimation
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
	public static Task<bool> AnimateTextColorAsync(this SearchBar view, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(view);
		ArgumentNullException.ThrowIfNull(color);
		
		var searchBar = view ?? throw new ArgumentException($"{nameof(view)} must be a {nameof(SearchBar)}", nameof(view));;
	
		searchBar.TextColor ??= Colors.Transparent;
		
		var animationTaskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();
			animation.Add(0, 1, CreateRedAnimation(searchBar, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(searchBar, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(searchBar, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(searchBar, color.Alpha));

			animation.Commit(view, "TextColorTo", rate, length, easing, (_, _) => animationTaskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			System.Diagnostics.Trace.WriteLine($"{exception.GetType().Name}: {typeof(SearchBarColorAnimation).FullName}: {exception.Message}");
			animationTaskCompletionSource.SetResult(false);
		}

		return animationTaskCompletionSource.Task.WaitAsync(cancellationToken);
	}
	
	internal static Animation CreateRedAnimation(SearchBar searchBar, float @value) => new(propertyValue => searchBar.TextColor = searchBar.TextColor.WithRed(propertyValue), searchBar.TextColor.Red, @value);
	
	internal static Animation CreateGreenAnimation(SearchBar searchBar, float @value) => new(propertyValue => searchBar.TextColor = searchBar.TextColor.WithGreen(propertyValue), searchBar.TextColor.Green, @value);
	
	internal static Animation CreateBlueAnimation(SearchBar searchBar, float @value) => new(propertyValue => searchBar.TextColor = searchBar.TextColor.WithBlue(propertyValue), searchBar.TextColor.Blue, @value);
	
	internal static Animation CreateAlphaAnimation(SearchBar searchBar, float @value) => new(propertyValue => searchBar.TextColor = searchBar.TextColor.WithAlpha((float)propertyValue), searchBar.TextColor.Alpha, @value);
}
