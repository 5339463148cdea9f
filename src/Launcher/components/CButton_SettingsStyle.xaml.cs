/*
 * Gives a settings-styled control a hover effect: entering the grid gives the border element back_
 * a lighter background and a stronger border, and leaving restores the normal pair. Text reads and
 * writes the TextBlock text_ directly.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher.components
{
    public partial class CButton_SettingsStyle : UserControl
    {
        // Cached static brushes — shared across all instances of this control to
        // avoid allocating new brushes on every MouseEnter/Leave event (GC pressure).
        private static readonly SolidColorBrush _hoverBg = Freeze(new SolidColorBrush(Color.FromRgb(42, 44, 48)));
        /// <summary>
        /// Both border brushes use the same RGB and differ only in alpha: 0x80 (about 50% opacity)
        /// on hover versus 0x4D (about 30%) at rest.
        /// </summary>
        private static readonly SolidColorBrush _hoverBorder = Freeze(new SolidColorBrush(Color.FromArgb(0x80, 252, 166, 63)));
        private static readonly SolidColorBrush _normalBg = Freeze(new SolidColorBrush(Color.FromRgb(34, 36, 40)));
        private static readonly SolidColorBrush _normalBorder = Freeze(new SolidColorBrush(Color.FromArgb(0x4D, 252, 166, 63)));

        /// <summary>
        /// Freezes the brush in place and returns that same brush, so it can be used inline in a
        /// field initializer; a frozen brush is read-only.
        /// </summary>
        private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
        public CButton_SettingsStyle()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)text_.GetValue(TextBlock.TextProperty); }
            set
            {
                text_.SetValue(TextBlock.TextProperty, value);
            }
        }
        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            back_.Background = _hoverBg;
            back_.BorderBrush = _hoverBorder;
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            back_.Background = _normalBg;
            back_.BorderBrush = _normalBorder;
        }
    }
}
