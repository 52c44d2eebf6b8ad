/*
 * Attached property that keeps a ListBox scrolled to its selected item. Setting it to true hooks
 * Loaded and Unloaded. On load the list scrolls once and starts listening to SelectionChanged, and
 * on unload it stops, so that handler is attached only while the list is loaded. Setting it to
 * false removes all three handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorneRex
{
    public static class ListBoxExtensions
    {
        /// <summary>
        /// WPF calls the change callback only when the value really changes, so setting true twice
        /// does not attach the handlers twice.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToCurrentItemProperty =
            DependencyProperty.RegisterAttached(
                "AutoScrollToCurrentItem",
                typeof(bool),
                typeof(ListBoxExtensions),
                new UIPropertyMetadata(false, OnAutoScrollToCurrentItemChanged));

        public static bool GetAutoScrollToCurrentItem(ListBox listBox)
        {
            return (bool)listBox.GetValue(AutoScrollToCurrentItemProperty);
        }

        public static void SetAutoScrollToCurrentItem(ListBox listBox, bool value)
        {
            listBox.SetValue(AutoScrollToCurrentItemProperty, value);
        }

        private static void OnAutoScrollToCurrentItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox listBox)
                return;

            if ((bool)e.NewValue)
            {
                listBox.Loaded += ListBox_Loaded;
                listBox.Unloaded += ListBox_Unloaded;
            }
            else
            {
                listBox.Loaded -= ListBox_Loaded;
                listBox.Unloaded -= ListBox_Unloaded;
                listBox.SelectionChanged -= ListBox_SelectionChanged;
            }
        }

        private static void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                ScrollToSelectedItem(listBox);
                // Subscribing here ties the handler to the loaded lifetime, and a ListBox that
                // loads again after an unload subscribes once more.
                listBox.SelectionChanged += ListBox_SelectionChanged;
            }
        }

        private static void ListBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                listBox.SelectionChanged -= ListBox_SelectionChanged;
            }
        }

        private static void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ScrollToSelectedItem(sender as ListBox);
        }

        private static void ScrollToSelectedItem(ListBox listBox)
        {
            // sender as ListBox can be null, and with nothing selected there is nothing to scroll
            // to.
            if (listBox != null && listBox?.SelectedItem != null)
            {
                listBox.ScrollIntoView(listBox.SelectedItem);
            }
        }
    }
}
