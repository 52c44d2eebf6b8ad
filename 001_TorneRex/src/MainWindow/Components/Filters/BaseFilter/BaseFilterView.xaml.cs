/*
 * Code-behind for a reusable filter panel; a host can place extra content in it through a
 * dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for BaseFilterView.xaml
    /// </summary>
    public partial class BaseFilterView : UserControl
    {
        /// <summary>
        /// Registered with a null default, so the panel has no additional content until a host sets
        /// or binds it.
        /// </summary>
        public static readonly DependencyProperty AdditionalContentProperty =
            DependencyProperty.Register("AdditionalContent", typeof(object), typeof(BaseFilterView), new PropertyMetadata(null));

        public object AdditionalContent
        {
            get { return GetValue(AdditionalContentProperty); }
            set { SetValue(AdditionalContentProperty, value); }
        }

        public BaseFilterView()
        {
            InitializeComponent();
        }
    }
}
