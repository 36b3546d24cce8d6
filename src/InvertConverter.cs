/*
 * Binding converter for Windows Runtime XAML that negates a Boolean value, with ConvertBack doing
 * the same negation so a two-way binding round-trips the value.
 */
using System;
using Windows.UI.Notifications;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

namespace MuseV3Viewer
{
    public class InvertConverter : Windows.UI.Xaml.Data.IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, string language)
        {
            // The cast throws for null or non-Boolean input, so the bound value must be a bool.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, string language)
        {
            return !(bool)value;
        }
    }
}
