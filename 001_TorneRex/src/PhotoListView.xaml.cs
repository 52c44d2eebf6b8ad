using MetaCollect;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for PhotoListView.xaml
    /// </summary>
    public partial class PhotoListView : UserControl
    {

        /// <summary>
        /// Debounces scrolling: every scroll restarts the 300 ms interval, so the cache updates
        /// only after scrolling pauses.
        /// </summary>
        private DispatcherTimer _debounceTimer;

        public PhotoListView()
        {
            InitializeComponent();

            _debounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _debounceTimer.Tick += DebounceTimer_Tick;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_debounceTimer.IsEnabled)
                _debounceTimer.Stop();

            _debounceTimer.Start();
        }

        private async void DebounceTimer_Tick(object sender, EventArgs e)
        {
            _debounceTimer.Stop();

            if (ImageListData == null)
                return;

            var firstVisibleIndex = GetFirstVisibleIndex(ImageListData);
            var lastVisibleIndex = GetLastVisibleIndex(ImageListData);

            // -1 means no item container is realized or visible, so there is no range to cache.
            if (firstVisibleIndex == -1 || lastVisibleIndex == -1)
                return;

            // Example: visible items 20..30 in a list of 100 cache 5..45; visible items 3..8 cache
            // 0..23 because the start is clamped at 0.
            const int BufferSize = 15;
            int startIndex = Math.Max(0, firstVisibleIndex - BufferSize);
            int endIndex = Math.Min(ImageListData.Items.Count - 1, lastVisibleIndex + BufferSize);

            if (DataContext is PhotoListViewModel viewModel)
            {
                try
                {
                    // The cache update runs off the UI thread. Exceptions are swallowed because
                    // this is an async void handler and would otherwise crash the app.
                    await Task.Run(() => viewModel.PreviewsStore.UpdatePreviewCache(startIndex, endIndex));
                }
                catch (Exception) { }
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A filter or sort change refreshes the cache at once instead of waiting for the
            // timer.
            DebounceTimer_Tick(sender, e);
        }

        /// <summary>
        /// Returns the first realized container whose bottom edge is below the list's top. Items
        /// without a container are skipped, and -1 is returned if none qualifies.
        /// </summary>
        private int GetFirstVisibleIndex(ListBox listBox)
        {
            var containerGenerator = listBox.ItemContainerGenerator;

            for (int i = 0; i < listBox.Items.Count; i++)
            {
                if (containerGenerator.ContainerFromIndex(i) is FrameworkElement container)
                {
                    var itemPosition = container.TransformToVisual(listBox).Transform(new Point(0, 0)).Y;

                    if (itemPosition + container.ActualHeight > 0)
                        return i;
                        
                }
            }
            return -1;
        }

        /// <summary>
        /// Mirror of GetFirstVisibleIndex: returns the last realized container whose top is above
        /// the list's bottom edge.
        /// </summary>
        private int GetLastVisibleIndex(ListBox listBox)
        {
            var containerGenerator = listBox.ItemContainerGenerator;

            for (int i = listBox.Items.Count - 1; i >= 0; i--)
            {
                if (containerGenerator.ContainerFromIndex(i) is FrameworkElement container)
                {
                    var itemPosition = container.TransformToVisual(listBox).Transform(new Point(0, 0)).Y;

                    if (itemPosition < listBox.ActualHeight)
                        return i;
                }
            }
            return -1;
        }

    }
}
