/*
 * Maps a boolean favorite flag to an icon tint for one-way bindings: true gives one fixed color,
 * false another.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ObroZa.Client.Maui.Converters
{
	public class FavoriteIconColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value is unboxed directly, so a null or non-bool source throws instead of
			// falling back.
			if ((bool)value)
			{
				return Color.FromArgb("#FFC918");
			}
			return Color.FromArgb("#1C1B1F");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
