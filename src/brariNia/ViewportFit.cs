/*
 * One-way WPF binding converter that subtracts Subtract from a double input, treating other inputs
 * as 0, and never returns below 120.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace brariNia
{
    public sealed class ViewportFit : IValueConverter
    {
        public double Subtract { get; set; }

        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var w = value is double d ? d : 0;
            var h = w - Subtract;
            // With Subtract 100, input 300 gives 200, but input 150 gives 120.
            return h < 120 ? 120 : h;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => Binding.DoNothing;
    }
}
