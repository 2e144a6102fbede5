/*
 * Turns a list sort option into an arrow image name for one-way bindings; ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using ObroZa.Client.Maui.Enums;

namespace ObroZa.Client.Maui.Converters
{
	//Converter to convert a sort option to an image for list view.
	public class ListViewBoolToSortImageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The cast needs a boxed ListViewSortOptions value; null throws.
			ListViewSortOptions valueToConvert = (ListViewSortOptions)value;

			if (valueToConvert == ListViewSortOptions.Ascending)
			{
				return "up_arrow";

			}
			else if (valueToConvert == ListViewSortOptions.Descending)
			{
				return "down_arrow";
			}
			else
			{
				// Any option other than Ascending or Descending also shows the up arrow.
				return "up_arrow";
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
