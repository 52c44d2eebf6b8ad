// Stand-in for ColorPicker's PortableColorPicker (the ColorPicker library is not served by NuGet here):
// a plain colour field, a swatch beside a text box that edits the colour as #RRGGBB.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorPicker
{
    public class PortableColorPicker : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(PortableColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        private readonly Border _swatch = new Border { Width = 22, Height = 22, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Margin = new Thickness(0, 0, 6, 0) };
        private readonly TextBox _text = new TextBox { MinWidth = 80, VerticalContentAlignment = VerticalAlignment.Center };

        public PortableColorPicker()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(_swatch, Dock.Left);
            panel.Children.Add(_swatch);
            panel.Children.Add(_text);
            Content = panel;

            _text.LostFocus += (_, _) => ApplyText();
            _text.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    ApplyText();
                }
            };
            ShowColor(SelectedColor);
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PortableColorPicker)d).ShowColor((Color)e.NewValue);
        }

        private void ShowColor(Color color)
        {
            _swatch.Background = new SolidColorBrush(color);
            _text.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        // Reads #RRGGBB (the # may be left out); anything else puts the current colour back in the field.
        private void ApplyText()
        {
            var text = _text.Text.Trim().TrimStart('#');
            if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                // Color.FromRgb sets alpha to 255, and ShowColor never shows alpha, so in this
                // stub a typed colour always comes back opaque, whereas the library's picker also
                // lets the user edit alpha.
                SelectedColor = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            }
            ShowColor(SelectedColor);
        }
    }
}
