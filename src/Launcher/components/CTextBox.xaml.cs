/*
 * Wraps a text box with a placeholder label that slides right and fades out when the box gains
 * focus or gets text, and slides back and fades in when the box is left empty. The box background
 * is a near-transparent white whose tint is animated between three levels: resting, hover and
 * focus. Mouse enter and leave are ignored while the box is focused, so the focus tint stays until
 * focus is lost. _placeholderVisible records which way the placeholder was last animated, and
 * every edit is passed on, trimmed, through OnTextChanged. A dashed border can replace the box
 * border, chosen once at load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Launcher.components
{
    public partial class CTextBox : UserControl
    {
        public CTextBox()
        {
            InitializeComponent();
            // IsDashedBorder is read only in this handler, so the border choice uses whatever
            // value is set by the time the control loads.
            this.Loaded += CTextBox_Loaded;
        }

        /// <summary>
        /// White at alpha 8, 15 and 13 of 255: hover is the brightest tint, and focus sits between
        /// it and the resting tint.
        /// </summary>
        private static readonly System.Windows.Media.Color BgDefault = System.Windows.Media.Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgHover = System.Windows.Media.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF);
        private static readonly System.Windows.Media.Color BgFocus = System.Windows.Media.Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF);

        public delegate void TextChangedEvent(string text);
        /// <summary>
        /// Raised on every edit of the inner box with the trimmed text, so an edit that only adds
        /// trailing spaces still fires but passes the same string as before.
        /// </summary>
        public event TextChangedEvent? OnTextChanged;

        /// <summary>
        /// Starts true because the placeholder shows before any text arrives; HidePlaceholder and
        /// ShowPlaceholder set it, and callers check it before hiding.
        /// </summary>
        private bool _placeholderVisible = true;

        private void CTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // The box's own border is removed so that only the dashed one is drawn.
            if (IsDashedBorder) 
            {
                dashedBorder.Visibility = Visibility.Visible;
                textb_.BorderThickness = new Thickness(0);
            }
        }

        public string PlaceholderText
        {
            // Trims only on read; the stored content keeps any surrounding spaces given to the
            // setter.
            get { return ((string)placeholder.GetValue(ContentProperty)).Trim(); }
            set { placeholder.SetValue(ContentProperty, value); }
        }

        public string Text
        {
            // Trimmed, so a box holding only spaces reads as empty here, and the lost-focus check
            // below treats it as empty.
            get { return ((string)textb_.GetValue(TextBox.TextProperty)).Trim(); }
            set
            {
                textb_.SetValue(TextBox.TextProperty, value);
                // Whitespace is not empty here, so setting "  " hides the placeholder even though
                // Text then reads back as "".
                if (string.IsNullOrEmpty(value)) ShowPlaceholder();
                else if (_placeholderVisible) HidePlaceholder();
            }
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid motherGrid = (Grid)sender;
            // The grid must contain a TextBox, as First throws on an empty sequence.
            TextBox tbx = motherGrid.Children.OfType<TextBox>().First();

            // While focused, the focus tint is kept and hovering gives no feedback.
            if (tbx.IsFocused == false)
            {
                // Reading Color from the brush gives its current animated value, so an animation
                // cut short by the next one continues from where it was instead of jumping.
                SolidColorBrush scb_background_old = tbx.Background as SolidColorBrush;
                var clr_old = System.Windows.Media.Color.FromArgb(scb_background_old.Color.A, scb_background_old.Color.R, scb_background_old.Color.G, scb_background_old.Color.B);

                // A new brush holding the shown colour is unfrozen and can be animated from that
                // colour.
                textb_.Background = new SolidColorBrush(clr_old);
                ColorAnimation gtc_bg = new ColorAnimation()
                {
                    From = clr_old,
                    To = BgHover,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
                };

                textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, gtc_bg);
            }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid motherGrid = (Grid)sender;
            TextBox tbx = motherGrid.Children.OfType<TextBox>().First();

            // Same steps as the enter handler, heading back to the resting tint.
            if (tbx.IsFocused == false)
            {
                SolidColorBrush scb_background_old = tbx.Background as SolidColorBrush;
                var clr_old = System.Windows.Media.Color.FromArgb(scb_background_old.Color.A, scb_background_old.Color.R, scb_background_old.Color.G, scb_background_old.Color.B);

                textb_.Background = new SolidColorBrush(clr_old);
                ColorAnimation gtc_bg = new ColorAnimation()
                {
                    From = clr_old,
                    To = BgDefault,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
                };

                textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, gtc_bg);
            }
        }

        private void textb__LostFocus(object sender, RoutedEventArgs e)
        {
            // Compares the trimmed text, so whitespace-only content also brings the placeholder
            // back over it.
            if (Text == "")
            {
                ShowPlaceholder();
            }
            // A leave while focused was ignored, so the focus colour is reset here.
            if (!IsMouseOver) Grid_MouseLeave(textb_.Parent, null);
        }
        
        private void textb__TextChanged(object sender, TextChangedEventArgs e)
        {
            // Uses the raw text, not the trimmed Text, so typing a single space already hides the
            // placeholder.
            if (!string.IsNullOrEmpty(textb_.Text) && _placeholderVisible)
            {
                HidePlaceholder();
            }
            OnTextChanged?.Invoke(Text);
        }

        private void textb__GotFocus(object sender, RoutedEventArgs e)
        {
            if (_placeholderVisible)
            {
                HidePlaceholder();
            }

            TextBox tbx = (TextBox)sender;

            SolidColorBrush scb_background_old = tbx.Background as SolidColorBrush;
            var clr_old = System.Windows.Media.Color.FromArgb(scb_background_old.Color.A, scb_background_old.Color.R, scb_background_old.Color.G, scb_background_old.Color.B);

            textb_.Background = new SolidColorBrush(clr_old);
            // Only To is given, so the animation starts from the base colour of the new brush,
            // which is the colour shown when focus arrived.
            ColorAnimation gtc_bg = new ColorAnimation(BgFocus, new Duration(TimeSpan.FromMilliseconds(300)))
            {
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };

            textb_.Background.BeginAnimation(SolidColorBrush.ColorProperty, gtc_bg);
        }

        /// <summary>
        /// While shown, the placeholder lies above the box at z-index 9, so clicks land on it. This
        /// hides it and then focuses the box, whose GotFocus handler finds _placeholderVisible
        /// already false and skips a second hide.
        /// </summary>
        private void placeholder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            HidePlaceholder();
            textb_.Focus();
        }

        private void HidePlaceholder()
        {
            _placeholderVisible = false;
            ThicknessAnimationUsingKeyFrames gtae_0 = new ThicknessAnimationUsingKeyFrames();
            PowerEase gtae_1 = new PowerEase() { EasingMode = EasingMode.EaseIn };

            // The slide starts from the current margin, including any value a running animation
            // has reached, so reversing midway does not jump.
            gtae_0.KeyFrames.Add(new EasingThicknessKeyFrame(placeholder.Margin) { EasingFunction = gtae_1 });
            // The label ends 50 units to the right after 200 ms, while the opacity fade below runs
            // 250 ms, so it is still fading after it stops moving.
            gtae_0.KeyFrames.Add(new EasingThicknessKeyFrame(new Thickness(50, 0, 0, 0)) { EasingFunction = gtae_1 });
            gtae_0.Duration = TimeSpan.FromMilliseconds(200);

            DoubleAnimation gda_0 = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(250)))
            {
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };

            placeholder.BeginAnimation(MarginProperty, gtae_0);
            placeholder.BeginAnimation(OpacityProperty, gda_0);
            // Waits out the 250 ms fade before dropping the label behind the box, so it stays
            // drawn in front while it fades.
            SetZIndexDelay(placeholder, -1, 250);
        }
        private void ShowPlaceholder()
        {
            _placeholderVisible = true;
            ThicknessAnimationUsingKeyFrames gtae_0 = new ThicknessAnimationUsingKeyFrames();
            PowerEase gtae_1 = new PowerEase() { EasingMode = EasingMode.EaseIn };

            gtae_0.KeyFrames.Add(new EasingThicknessKeyFrame(placeholder.Margin) { EasingFunction = gtae_1 });
            gtae_0.KeyFrames.Add(new EasingThicknessKeyFrame(new Thickness(0, 0, 0, 0)) { EasingFunction = gtae_1 });
            gtae_0.Duration = TimeSpan.FromMilliseconds(200);

            // Raised at once, unlike the delayed drop in HidePlaceholder, so the label is in front
            // while it fades back in to 0.8 opacity.
            Panel.SetZIndex(placeholder, 9);
            DoubleAnimation gda_0 = new DoubleAnimation(0.8, new Duration(TimeSpan.FromMilliseconds(250)))
            {
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };

            placeholder.BeginAnimation(MarginProperty, gtae_0);
            placeholder.BeginAnimation(OpacityProperty, gda_0);
        }
        /// <summary>
        /// The await resumes on the UI thread's synchronization context, so the z-index is set on
        /// the thread that owns the element.
        /// </summary>
        private async void SetZIndexDelay(UIElement element, int value, int milliseconds)
        {
            await Task.Delay(milliseconds);
            Panel.SetZIndex(element, value);
        }

        /// <summary>
        /// Defaults to false, in which case Loaded leaves both borders as declared in markup.
        /// </summary>
        public static readonly DependencyProperty IsDashedBorderProperty = DependencyProperty.Register(name: nameof(IsDashedBorder), propertyType: typeof(bool),
            ownerType: typeof(CTextBox), typeMetadata: new PropertyMetadata(defaultValue: false));
        public bool IsDashedBorder
        {
            get { return (bool)(this.GetValue(IsDashedBorderProperty)); }
            set { this.SetValue(IsDashedBorderProperty, value); }
        }
    }
}
