/*
 * One-way binding converter that turns an integer width into a time of 80 percent of it in
 * milliseconds. A width of 250 gives a Duration of 200 ms, or a TimeSpan of 300 ms when any
 * parameter is passed. Null or non-integer input gives UnsetValue.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace DraneLia
{
	public class WidthToTimeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return DependencyProperty.UnsetValue;
			int result = 0;
			if (!int.TryParse(value.ToString(), out result)) return DependencyProperty.UnsetValue;
			if (parameter != null)
			{
				return new TimeSpan(0, 0, 0, 0, (int)((result * 0.8)) + 100);
			}
			else
			{
				return new Duration(new TimeSpan(0, 0, 0, 0, (int)((result * 0.8))));
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return DependencyProperty.UnsetValue;
		}
	}
}
