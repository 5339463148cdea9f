/*
 * A WPF user control that shows a social-link button: assigning Type picks an icon and label,
 * hovering animates the border's fill and outline colours over 200 ms, and a left click opens Link
 * through the shell. SetIcon is reached only from the Type setter and writes to image_, so icon
 * loading happens only when Type is assigned. The mouse handlers share the four colour fields and
 * replace border_'s brushes on every enter and leave.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System;

namespace Launcher.components
{
    public partial class CSocialButton : UserControl
    {
        /// <summary>
        /// SetIcon overwrites this value whenever Type is assigned.
        /// </summary>
        public string Text { get; set; } = "";
        public enum Type_ {Discord, WebSite, Vk}
        /// <summary>
        /// The constructor never calls SetIcon, so this default shows no icon or label until Type
        /// is explicitly set.
        /// </summary>
        private Type_ type_ = Type_.Discord;

        /// <summary>
        /// Colours are ARGB; the first byte is alpha, so 0x08 is about 3% opaque and 0x40 about
        /// 25%.
        /// </summary>
        private Color normalBg_ = Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF);
        private Color normalBorder_ = Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF);
        private Color hoverBg_ = Color.FromArgb(0x0F, 0xFc, 0xA6, 0x3F);
        private Color hoverBorder_ = Color.FromArgb(0x40, 0xFc, 0xA6, 0x3F);
        public CSocialButton()
        {
            InitializeComponent();
        }
        public Type_ Type
        {
            get { return type_; }
            set {
                type_ = value;
                SetIcon();
            }
        }
        public string Link { get; set; }
        private void SetIcon()
        {
            // Indices follow the enum order, so a new enum member needs both an entry here and its
            // own case below.
            var icons_ = new[] { "discord_icon.png", "web_icon.png", "vk_icon.png" };
            // A value outside the three cases, such as a cast integer, leaves the image and Text
            // unchanged.
            switch (Type)
            {
                case Type_.Discord:
                    image_.Source = GetImageSourceFromResource(icons_[0]);
                    Text = "Discord";
                    break;
                case Type_.WebSite:
                    image_.Source = GetImageSourceFromResource(icons_[1]);
                    Text = "Site";
                    break;
                case Type_.Vk:
                    image_.Source = GetImageSourceFromResource(icons_[2]);
                    Text = "Vk";
                    break;
            }
        }
        internal static ImageSource GetImageSourceFromResource(string psResourceName)
        {
            // The pack URI resolves to the img folder compiled into the Launcher assembly, so
            // icons must be embedded as resources there.
            Uri vUri = new Uri("pack://application:,,,/Launcher;component/img/" + psResourceName, UriKind.RelativeOrAbsolute);
            return BitmapFrame.Create(vUri);
        }

        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The cast throws if the XAML assigns a non-solid brush.
            var bg = (System.Windows.Media.SolidColorBrush)border_.Background;
            // While an earlier animation is still running, the brush reports its current animated
            // colour, so the new animation starts from where the fade stopped.
            var bgColor = System.Windows.Media.Color.FromArgb(bg.Color.A, bg.Color.R, bg.Color.G, bg.Color.B);
            ColorAnimation bgAnimation = new()
            {
                From = bgColor,
                To = hoverBg_,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };
            // Swapping in a fresh brush gives the animation an unfrozen brush of its own.
            border_.Background = new System.Windows.Media.SolidColorBrush(bgColor);
            border_.Background.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, bgAnimation);

            var border = (System.Windows.Media.SolidColorBrush)border_.BorderBrush;
            var borderColor = System.Windows.Media.Color.FromArgb(border.Color.A, border.Color.R, border.Color.G, border.Color.B);
            ColorAnimation borderAnimation = new()
            {
                From = borderColor,
                To = hoverBorder_,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };
            border_.BorderBrush = new System.Windows.Media.SolidColorBrush(borderColor);
            border_.BorderBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, borderAnimation);
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Mirrors the enter handler but fades back to the normal colours, so quick enter/leave
            // sequences reverse smoothly.
            var bg = (System.Windows.Media.SolidColorBrush)border_.Background;
            var bgColor = System.Windows.Media.Color.FromArgb(bg.Color.A, bg.Color.R, bg.Color.G, bg.Color.B);

            ColorAnimation bgAnimation = new()
            {
                From = bgColor,
                To = normalBg_,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };
            border_.Background = new System.Windows.Media.SolidColorBrush(bgColor);
            border_.Background.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, bgAnimation);

            var border = (System.Windows.Media.SolidColorBrush)border_.BorderBrush;
            var borderColor = System.Windows.Media.Color.FromArgb(border.Color.A, border.Color.R, border.Color.G, border.Color.B);

            // 2. 新しい色へのアニメーションを作成（ホバー色ではなく、通常の枠色に戻すように設定）
            ColorAnimation borderAnimation = new()
            {
                From = borderColor,
                To = normalBorder_,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };
            border_.BorderBrush = new System.Windows.Media.SolidColorBrush(borderColor);
            border_.BorderBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, borderAnimation);
        }

        private void Grid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A null or empty Link makes the click do nothing.
            if (string.IsNullOrEmpty(Link)) return;

            try
            {
                // UseShellExecute lets a URL open in the default browser rather than being run as
                // an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Link,
                    UseShellExecute = true
                });
            }
            catch
            {

            }
        }
    }
}
