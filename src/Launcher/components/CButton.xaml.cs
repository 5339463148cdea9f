/*
 * Wraps an inner button, butt_, in a user control and passes text, background and font size
 * through to it. BackColor keeps its own field, so its getter returns the last value set, or a
 * frozen two-colour gradient before any set, without reading butt_.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher.components
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Media;

    public partial class CButton : UserControl
    {
        private Brush _back = CreateDefaultGradient();

        public CButton()
        {
            InitializeComponent();
        }

        public string Text
        {
            // Trims surrounding whitespace and turns null content into an empty string, so the
            // getter may not return exactly what was set.
            get => butt_.Content?.ToString()?.Trim() ?? "";
            set
            {
                butt_.Content = value;
            }
        }
        private static LinearGradientBrush CreateDefaultGradient()
        {
            var lg = new LinearGradientBrush(Color.FromRgb(252, 166, 63), Color.FromRgb(250, 139, 84), 135);
            lg.Freeze();
            return lg;
        }


        public Brush BackColor
        {
            get => _back;
            set
            {
                _back = value;
                butt_.Background = value;
            }
        }

        public double FontSize
        {
            get => (double)butt_.GetValue(Control.FontSizeProperty);
            set => butt_.SetValue(Control.FontSizeProperty, value);
        }

        private void butt__MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void butt__MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }
    }

}
