// Stand-in for the HamburgerMenu control library, which no package registry serves here.
// It offers only what the project's XAML uses: a menu holding items, each item with a Text and
// the MouseDoubleClick event that every WPF control raises.
using System.Windows;
using System.Windows.Controls;

namespace HamburgerMenu
{
    /// <summary>
    /// A vertical list of menu items.
    /// </summary>
    public class HamburgerMenu : ListBox
    {
    }

    /// <summary>
    /// One menu entry; its Text is what the entry shows.
    /// </summary>
    public class HamburgerMenuItem : ListBoxItem
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(HamburgerMenuItem),
            new PropertyMetadata(null, (d, e) => ((HamburgerMenuItem)d).Content = e.NewValue));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
