/*
 * A rounded button control built from an inner border, text block and image that the XAML defines.
 * Each dependency property's change callback copies its value onto the matching inner element, and
 * the constructor runs every Apply method once so the defaults are shown. On mouse enter and
 * leave, hover colours are worked out from the current border and background brushes and faded in
 * over 200 ms. A background that is not a single colour fades the border's opacity instead. All
 * animations are queued on the dispatcher and run on fresh, unfrozen copies of the brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Launcher.components
{
    public partial class CNButton : UserControl
    {
        /// <summary>
        /// Fallback resting border colour, used by BaseBorderColor when BorderBrush is not a
        /// SolidColorBrush.
        /// </summary>
        private static readonly Color DefaultBorderColor = Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF); // rgba(255,255,255,0.08)
        private static readonly Color HoverBorderColor   = Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF); // rgba(255,255,255,0.15)
        /// <summary>
        /// Fallback resting background colour, used by BaseBackgroundColor when Background is not a
        /// SolidColorBrush.
        /// </summary>
        private static readonly Color DefaultBgColor     = Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF); // rgba(255,255,255,0)
        private static readonly Color HoverBgColor       = Color.FromArgb(0x05, 0xFF, 0xFF, 0xFF); // rgba(255,255,255,0.02)
        private static readonly Color DefaultTextColor   = Color.FromArgb(0xFF, 0xDD, 0xDD, 0xDD); // #dddddd
        private static readonly Color HoverTextColor     = Color.FromArgb(0xFF, 0xDD, 0xDD, 0xDD);

        // BorderRadius
        public static readonly DependencyProperty BorderRadiusProperty = DependencyProperty.Register(
            nameof(BorderRadius),
            typeof(int),
            typeof(CNButton),
            new PropertyMetadata(10,
                (d, e) =>
                {
                    ((CNButton)d).ApplyBorderRadius();
                })
        );

        /// <summary>
        /// Sets a uniform corner radius on the inner border. The default is 10, and every change is
        /// pushed through ApplyBorderRadius.
        /// </summary>
        public int BorderRadius
        {
            get => (int)GetValue(BorderRadiusProperty);
            set => SetValue(BorderRadiusProperty, value);
        }

        // Text
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(CNButton),
            new PropertyMetadata("button")
        );

        /// <summary>
        /// Has no change callback, because the XAML binds the label straight to it through the
        /// border's data context. The default is "button".
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        // Background
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
            nameof(Background),
            typeof(Brush),
            typeof(CNButton),
            new PropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF)), // rgba(255,255,255,0.03)
                (d, e) => ((CNButton)d).ApplyBackground()
            )
        );

        /// <summary>
        /// A solid brush is copied onto the border, so animating the border's brush never changes
        /// the brush stored here. Whether it is solid also decides between the colour and the
        /// opacity hover effect.
        /// </summary>
        public Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        // Foreground
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground),
            typeof(Brush),
            typeof(CNButton),
            new PropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0xFF, 0xDD, 0xDD, 0xDD)), // #dddddd
                (d, e) => ((CNButton)d).ApplyForeground()
            )
        );

        /// <summary>
        /// A solid brush is copied onto the text block in the same way; any other brush is shared
        /// as it is.
        /// </summary>
        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        // BorderBrush
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register(
            nameof(BorderBrush),
            typeof(Brush),
            typeof(CNButton),
            new PropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)), // rgba(255,255,255,0.08)
                (d, e) => ((CNButton)d).ApplyBorderBrush()
            )
        );

        /// <summary>
        /// Also the source of BaseBorderColor, so it sets both the resting and the hover border
        /// colour.
        /// </summary>
        public Brush BorderBrush
        {
            get => (Brush)GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        // BorderThickness
        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register(
            nameof(BorderThickness),
            typeof(Thickness),
            typeof(CNButton),
            new PropertyMetadata(
                new Thickness(1),
                (d, e) => ((CNButton)d).ApplyBorderThickness()
            )
        );

        /// <summary>
        /// Defaults to 1 on every side and is copied onto the border unchanged.
        /// </summary>
        public Thickness BorderThickness
        {
            get => (Thickness)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        // FontWeight
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register(
            nameof(FontWeight),
            typeof(FontWeight),
            typeof(CNButton),
            new PropertyMetadata(FontWeights.SemiBold,
                (d, e) => ((CNButton)d).ApplyFontWeight())
        );

        /// <summary>
        /// Defaults to SemiBold and is applied to the text block only.
        /// </summary>
        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }

        // Icon property
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon),
            typeof(ImageSource),
            typeof(CNButton),
            new PropertyMetadata(null,
                (d, e) => ((CNButton)d).ApplyIcon())
        );

        /// <summary>
        /// When this is null, the image is collapsed, so it takes no layout space beside the text.
        /// </summary>
        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        // Base (resting) colors — fall back to the defaults when the corresponding
        // brush is not a SolidColorBrush.
        private Color BaseBorderColor =>
            BorderBrush is SolidColorBrush bb ? bb.Color : DefaultBorderColor;

        /// <summary>
        /// With the default Background (alpha 0x08 white), this returns that colour, which the
        /// hover then brightens.
        /// </summary>
        private Color BaseBackgroundColor =>
            Background is SolidColorBrush bg ? bg.Color : DefaultBgColor;

        // Hover colors are derived from whatever the user has set, so any custom theme
        // automatically gets a consistent hover treatment.
        private static Color Lighten(Color color)
        {
            // Colours with alpha from 240 to 255 count as opaque. For example, the default
            // background alpha 8 becomes 21 on hover, while an opaque #dddddd becomes #e5e5e5
            // through Lift.
            if (color.A < 240) // transparent/semi-transparent: bump opacity slightly
                return Color.FromArgb((byte)Math.Min(255, color.A + 13), color.R, color.G, color.B);
            else               // opaque: lighten the RGB channels directly
                return Color.FromArgb(color.A, Lift(color.R), Lift(color.G), Lift(color.B));
        }

        /// <summary>
        /// The default border alpha 20 (0x14) becomes 71. An alpha from 204 to 239 goes to Lighten
        /// and gains 13 more; 240 or above brightens the RGB channels instead.
        /// </summary>
        private static Color LightenBorder(Color color)
        {
            if (color.A < 204) // nearly invisible border: make it more visible
                return Color.FromArgb((byte)Math.Min(255, color.A + 51), color.R, color.G, color.B);
            else               // more visible border: lighten it
                return Lighten(color);
        }

        /// <summary>
        /// The sum is clamped before the cast, so the byte never wraps. A channel already at 248 or
        /// above ends at 255.
        /// </summary>
        private static byte Lift(byte channel) => (byte)Math.Min(255, channel + 8);

        /// <summary>
        /// InitializeComponent must run first, because the Apply methods write to the named
        /// elements border, textBlock and image, and each skips its work while its element is null.
        /// </summary>
        public CNButton()
        {
            InitializeComponent();
            // The XAML binds Icon and Text with plain bindings, which resolve against this
            // control through the inner border. The control itself keeps the parent's data
            // context, so bindings a parent places on its properties resolve there.
            border.DataContext = this;
            // Default values never raise change callbacks, so every property is pushed to the
            // inner elements once here. Later changes arrive through the callbacks.
            ApplyBackground();
            ApplyForeground();
            ApplyBorderRadius();
            ApplyFontWeight();
            ApplyBorderBrush();
            ApplyBorderThickness();
            ApplyIcon();
        }

        private void ApplyIcon()
        {
            // The null check covers a callback that fires before the XAML elements exist.
            if (image != null)
                image.Visibility = Icon == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyBackground()
        {
            // Gradient or image brushes are assigned as they are. This also makes the mouse
            // handlers use opacity instead of a colour fade.
            if (border != null)
                border.Background = Background is SolidColorBrush sb
                    ? new SolidColorBrush(sb.Color)
                    : Background;
        }

        private void ApplyForeground()
        {
            if (textBlock != null)
                textBlock.Foreground = Foreground is SolidColorBrush sb
                    ? new SolidColorBrush(sb.Color)
                    : Foreground;
        }

        private void ApplyBorderRadius()
        {
            if (border != null)
                border.CornerRadius = new CornerRadius(BorderRadius);
        }

        private void ApplyFontWeight()
        {
            if (textBlock != null)
                textBlock.FontWeight = FontWeight;
        }

        private void ApplyBorderBrush()
        {
            if (border != null)
                border.BorderBrush = BorderBrush is SolidColorBrush sb
                    ? new SolidColorBrush(sb.Color)
                    : BorderBrush;
        }

        private void ApplyBorderThickness()
        {
            if (border != null)
                border.BorderThickness = BorderThickness;
        }

        /// <summary>
        /// The target colours are read again from the properties, so a property changed during
        /// hover is honoured when the pointer leaves. The opacity path returns to fully opaque.
        /// </summary>
        private void N_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimateBorderColor(border, BaseBorderColor);
            // The current border brush type matches Background, because ApplyBackground copies
            // solid brushes as solid and keeps other brushes unchanged.
            if (border.Background is SolidColorBrush)
                AnimateBgColor(border, BaseBackgroundColor);
            else
                AnimateOpacity(border, 1.0);
        }

        /// <summary>
        /// With the defaults, the border alpha fades from 20 to 71 and the background alpha from 8
        /// to 21. A non-solid background dims the whole border, including its text and icon, to
        /// 0.88.
        /// </summary>
        private void N_MouseEnter(object sender, MouseEventArgs e)
        {
            AnimateBorderColor(border, LightenBorder(BaseBorderColor));
            if (border.Background is SolidColorBrush)
                AnimateBgColor(border, Lighten(BaseBackgroundColor));
            else
                AnimateOpacity(border, 0.88);
        }

        private void AnimateBorderColor(Border target, Color toColor)
        {
            // The work is queued on the dispatcher rather than run inside the mouse event. Calls
            // queued at the same priority run in order, so an enter followed by a leave starts its
            // fades in that order.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(200));
                var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                var animation = new ColorAnimation(toColor, duration) { EasingFunction = easing };
                // A fresh unfrozen copy is animated. Reading Color from a brush mid-animation
                // gives the colour currently shown, so a reversed fade starts where the previous
                // one stopped.
                // A gradient or missing border brush has no single colour and is left as it is.
                if (target.BorderBrush is not SolidColorBrush current)
                    return;
                target.BorderBrush = new SolidColorBrush(current.Color);
                // The animation has only a To value, so it starts from the copied colour and eases
                // out towards toColor over 200 ms.
                target.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }));
        }

        private void AnimateTextColor(TextBlock target, Color toColor)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(200));
                var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                var animation = new ColorAnimation(toColor, duration) { EasingFunction = easing };
                // Needs target.Foreground to be a SolidColorBrush. Any other brush makes this cast
                // throw, and a null brush fails when Color is read.
                target.Foreground = new SolidColorBrush(((SolidColorBrush)target.Foreground).Color);
                target.Foreground.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }));
        }

        private void AnimateOpacity(Border target, double to)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(200));
                var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                // With only a To value, the fade starts from the current animated opacity, so a
                // fade that is reversed midway continues smoothly.
                target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, duration) { EasingFunction = easing });
            }));
        }

        private void AnimateBgColor(Border target, Color toColor)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(200));
                var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                var animation = new ColorAnimation(toColor, duration) { EasingFunction = easing };
                var brush = target.Background as SolidColorBrush;
                // The unfrozen copy made by ApplyBackground is animated in place. A frozen brush
                // is replaced first, because animating a frozen Freezable throws. A null
                // background becomes Transparent and then fades to the target.
                if (brush == null || brush.IsFrozen)
                {
                    brush = brush != null ? new SolidColorBrush(brush.Color) : new SolidColorBrush(Colors.Transparent);
                    target.Background = brush;
                }
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }));
        }
    }
}
