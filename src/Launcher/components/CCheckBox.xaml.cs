/*
 * A toggle control that fades the check_fill and check_mark elements in or out over 200 ms
 * whenever its value changes. The value changes through the Checked setter or a left mouse press,
 * and both paths go through SetNewStatus. That method holds a lock flag for 250 ms, so any toggle
 * that arrives during that window is dropped.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Launcher.components
{
    /// <summary>
    /// Логика взаимодействия для CCheckBox.xaml
    /// </summary>
    public partial class CCheckBox : UserControl
    {
        private bool _checked = false;
        /// <summary>
        /// Cleared by SetNewStatus for 250 ms; while false, new values are ignored.
        /// </summary>
        private bool _can_change_status = true;
        public CCheckBox()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Setting this during a running transition has no effect, because the setter is subject to
        /// the same lock as clicks.
        /// </summary>
        public bool Checked {
            get {  return _checked; } 
            set {
                SetNewStatus(value);
            } 
        }
        public string? Text { 
            get { return _text.GetValue(TextBlock.TextProperty) as string; } 
            set { _text.SetValue(TextBlock.TextProperty, value); } 
        }
        /// <summary>
        /// Async void, so callers resume at the first await: the fades and the new value are
        /// applied before they continue.
        /// </summary>
        private async void SetNewStatus(bool value) {
            if (!_can_change_status) return;
            _can_change_status = false;
            TimeSpan duration = TimeSpan.FromMilliseconds(200);
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (value) {
                var fillOpacity = new DoubleAnimation(1.0, duration) { EasingFunction = ease };
                check_fill.BeginAnimation(UIElement.OpacityProperty, fillOpacity);

                var markOpacity = new DoubleAnimation(1.0, duration) { EasingFunction = ease };
                check_mark.BeginAnimation(UIElement.OpacityProperty, markOpacity);
            } else {
                var fillOpacity = new DoubleAnimation(0.0, duration) { EasingFunction = ease };
                check_fill.BeginAnimation(UIElement.OpacityProperty, fillOpacity);

                var markOpacity = new DoubleAnimation(0.0, duration) { EasingFunction = ease };
                check_mark.BeginAnimation(UIElement.OpacityProperty, markOpacity);
            }
            // Set before the delay, so Checked reports the new value while the fade is still
            // running.
            _checked = value;
            // 250 ms is longer than the 200 ms fade, so the lock is released only after the
            // animation has settled.
            await Task.Delay(250);
            _can_change_status = true;
        }

        private void StackPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.SetNewStatus(!this.Checked);
        }
    }
}
