/*
 * Turns an integer bound value into a brush by cycling through a fixed five-colour palette, with
 * white for missing or negative values. It works in one direction only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Rain.Lesson
{
    public class PiePaletteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or unset bindings give white rather than throwing.
            if (value == null || value == System.Windows.DependencyProperty.UnsetValue)
            {
                return new SolidColorBrush(System.Windows.Media.Colors.White);
            }
            else
            {
                // The unboxing needs a boxed int, so other types throw InvalidCastException.
                // Negatives are sent to white because % would give a negative position.
                if ((int)value < 0)
                    return new SolidColorBrush(System.Windows.Media.Colors.White);

                // The modulus wraps any value onto the palette size: 7 % 5 = 2 picks the third
                // colour.
                int pos = (int)value % 5;
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color[pos]));
            }
        }
        private List<string> ForeColors = new List<string>()
        {
            "#13a1d0",
            "#f66c35",
            "#e96363",
            "#27b3bc",
            "#ec8618",
            "#c564b6",
            "#37c38d",
            "#dfbe26",
            "#8059ba",
            "#5cc45b",
            "#a4cc2b",
            "#1368d0",
        };
        private List<string> color = new List<string>()
        {
            "#9fe0f6",
            "#3fe3c3",
            "#9defbf",
            "#f4d4ad",
            "#f5f185",
        };
        /// <summary>
        /// Converting back is not supported, so a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
