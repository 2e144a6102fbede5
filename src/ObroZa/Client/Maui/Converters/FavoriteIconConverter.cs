/*
 * Maps a boolean favorite flag to an icon file name for one-way bindings: the filled image for
 * true, the outline image for false.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace ObroZa.Client.Maui.Converters
{
	public class FavoriteIconConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null or non-bool value throws on the unboxing cast.
			if ((bool)value)
			{
				return "favorite_fill_24x24.png";
			}
			return "favorite_outline_black_24x24.png";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
