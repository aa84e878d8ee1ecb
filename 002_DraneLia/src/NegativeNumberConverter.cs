/*
 * Binding converter that negates a number in both directions, since negation is its own inverse:
 * "12.5" becomes -12.5. Null input, or text that does not parse as a double, gives UnsetValue.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace DraneLia
{
	public class NegativeNumberConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return DependencyProperty.UnsetValue;
			double result = 0;
			if (!double.TryParse(value.ToString(), out result)) return DependencyProperty.UnsetValue;
			return -result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return DependencyProperty.UnsetValue;
			double result = 0;
			if (!double.TryParse(value.ToString(), out result)) return DependencyProperty.UnsetValue;
			return -result;
		}
	}
}
