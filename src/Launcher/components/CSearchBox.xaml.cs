/*
 * Draws a search field where a placeholder label lies over a text box. The label slides and fades
 * away when it is clicked, when the box gets focus or when text appears, and it comes back when
 * focus leaves an empty box. The Status field records the wanted state and SetStatus plays it,
 * with CanChangeStatus blocking new runs while a 300 ms animation is in progress. Mouse enter,
 * mouse leave and focus handlers animate the box background between three faint white tints, and
 * each text change is passed on, trimmed, through OnTextChanged.
 */
using NLog.Filters;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;

namespace Launcher.components
{
    /// <summary>
    /// CSearchBox.xaml 的交互逻辑
    /// </summary>
    public partial class CSearchBox : UserControl
    {

        /// <summary>
        /// White at alpha 6 of 255, about 2%; hover raises it to 12 and focus to 16, so the box
        /// brightens a little at each step.
        /// </summary>
        private static readonly System.Windows.Media.Color BgDefault = Color.FromArgb(0x06, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgHover = Color.FromArgb(0x0C, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgFocus = Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF);

        /// <summary>
        /// Write means the placeholder is hidden behind the text box; Placeholder means it is shown
        /// over it.
        /// </summary>
        public enum CStatus
        {
            Write,
            Placeholder,
        }

        CStatus Status = CStatus.Placeholder;
        /// <summary>
        /// Cleared while SetStatus animates and set again after its 300 ms delay; calls made in
        /// between return at once without animating, though Status keeps the new value.
        /// </summary>
        bool CanChangeStatus = true;

        public delegate void SearchBoxEvent();
        /// <summary>
        /// Raised on each text change with the trimmed text, so input of only spaces arrives as an
        /// empty string.
        /// </summary>
        public event SearchBoxTextEvent OnTextChanged;
        public delegate void SearchBoxTextEvent(string e);

        public CSearchBox()
        {
            InitializeComponent();
        }

        public string Text
        {
            // Returns the box text trimmed, so "  abc " gives "abc"; the setter stores the value
            // as given.
            get => ((string)textb_.GetValue(TextBox.TextProperty)).Trim();
            set
            {
                textb_.SetValue(TextBox.TextProperty, value);
            }
        }

        public string PlaceholderText
        {
            // A null label text reads as an empty string.
            get => placeholder.Text?.Trim() ?? "";
            set
            {
                placeholder.Text = value;
            }
        }

        /// <summary>
        /// Plays the transition for the current Status; being async void lets the event handlers
        /// start it without waiting for it.
        /// </summary>
        private async void SetStatus()
        {
            if (!CanChangeStatus) return;
            CanChangeStatus = false;

            Duration dur_ = new(TimeSpan.FromMilliseconds(200));
            PowerEase ease_ = new() { EasingMode = EasingMode.EaseOut };

            if (Status == CStatus.Write)
            {
                var mar_ = new ThicknessAnimationUsingKeyFrames();
                mar_.KeyFrames.Add(new EasingThicknessKeyFrame(placeholder.Margin) { EasingFunction = ease_ });
                // Slides the label from its current margin to a left margin of 50 over 200 ms,
                // while the opacity fade below runs for 300 ms.
                mar_.KeyFrames.Add(new EasingThicknessKeyFrame(new Thickness(50, 0, 0, 0)) { EasingFunction = ease_ });
                mar_.Duration = dur_;

                var opac_ = new DoubleAnimation(0, new(TimeSpan.FromMilliseconds(300))) { EasingFunction = ease_ };

                placeholder.BeginAnimation(MarginProperty, mar_);
                placeholder.BeginAnimation(OpacityProperty, opac_);
                await Task.Delay(300);
                // Lowered only after the fade, so the label stays drawn on top while it moves and
                // then sits behind the text box.
                Panel.SetZIndex(placeholder, -1);

                textb_.Focus();
                CanChangeStatus = true;
            }
            else if (Status == CStatus.Placeholder)
            {
                // Trimmed, so a box holding only spaces still brings the label back; a box with
                // real text leaves the label hidden.
                if (Text == "")
                {
                    // Raised before the animation so the label is on top while it slides back to
                    // 38 and fades in.
                    Panel.SetZIndex(placeholder, 1);

                    var mar_ = new ThicknessAnimationUsingKeyFrames();
                    mar_.KeyFrames.Add(new EasingThicknessKeyFrame(placeholder.Margin) { EasingFunction = ease_ });
                    mar_.KeyFrames.Add(new EasingThicknessKeyFrame(new Thickness(38, 0, 0, 0)) { EasingFunction = ease_ });
                    mar_.Duration = dur_;

                    var opac_ = new DoubleAnimation(1, new(TimeSpan.FromMilliseconds(300))) { EasingFunction = ease_ };

                    placeholder.BeginAnimation(MarginProperty, mar_);
                    placeholder.BeginAnimation(OpacityProperty, opac_);
                    await Task.Delay(300);
                }
                // Released even when text remains and nothing was animated.
                CanChangeStatus = true;
            }
        }

        private void placeholder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Status = CStatus.Write;
            SetStatus();
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Status = CStatus.Placeholder;
            SetStatus();
            // A leave while focused was ignored, so the focus tint is reset here.
            if (!block_.IsMouseOver) Grid_MouseLeave(block_, null);
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid block_ = (Grid)sender;
            TextBox child_ = block_.Children.OfType<TextBox>().First();
            // A focused box keeps its focus tint, so hover changes are skipped.
            if (child_.IsFocused) return;

            
            // Copies the present colour, including a value from a running animation, into a new
            // brush so the hover tint starts from where the last animation left off and runs on a
            // brush that is not frozen.
            SolidColorBrush current_brush = (SolidColorBrush)child_.Background;
            Color color = Color.FromArgb(current_brush.Color.A, current_brush.Color.R, current_brush.Color.G, current_brush.Color.B);
            textb_.Background = new SolidColorBrush(color);

            ColorAnimation ani_ = new()
            {
                To = BgHover,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new PowerEase() { EasingMode= EasingMode.EaseOut }
            };
            textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, ani_);
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid block_ = (Grid)sender;
            TextBox child_ = block_.Children.OfType<TextBox>().First();
            // Skipped while focused; TextBox_LostFocus calls this again once focus is gone.
            if (child_.IsFocused) return;

            SolidColorBrush current_brush = (SolidColorBrush)child_.Background;
            Color color = Color.FromArgb(current_brush.Color.A, current_brush.Color.R, current_brush.Color.G, current_brush.Color.B);
            textb_.Background = new SolidColorBrush(color);

            ColorAnimation ani_ = new()
            {
                To = BgDefault,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseOut }
            };
            textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, ani_);
        }

        private void textb__GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus reached by keyboard never passes through the placeholder click handler, so the
            // label is hidden here as well.
            if(Status != CStatus.Write)
            {
                Status = CStatus.Write;
                SetStatus();
            }

            TextBox block_ = (TextBox)sender;
            SolidColorBrush current_brush = (SolidColorBrush)block_.Background;
            Color color = Color.FromArgb(current_brush.Color.A, current_brush.Color.R, current_brush.Color.G, current_brush.Color.B);
            textb_.Background = new SolidColorBrush(color);

            ColorAnimation ani_ = new()
            {
                To = BgFocus,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseOut }
            };
            textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, ani_);
        }

        private void textb__TextChanged(object sender, TextChangedEventArgs e)
        {
            // Checks the raw untrimmed text, so setting Text from code or typing only spaces also
            // hides the label.
            if (!string.IsNullOrEmpty(textb_.Text) && Status != CStatus.Write)
            {
                Status = CStatus.Write;
                SetStatus();
            }
            if (OnTextChanged != null)
            {
                OnTextChanged(Text);
            }
        }
    }
}
