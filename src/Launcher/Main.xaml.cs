/*
 * Hover feedback and seasonal decoration setup for the launcher's main window, as one part of the
 * partial Main class. Most handlers come in enter/leave pairs that change the same properties one
 * way on entry and back the other way on exit. Each handler first checks or casts the sender, then
 * does one of three things: it sets brushes from the shared CachedBrushes set, it runs short
 * opacity, blur or gradient-offset animations, or it passes normal and hover brushes to
 * AnimateBorderHover with a flag for the direction. SetNYDecorations builds three animated
 * decoration elements on the dispatcher thread and adds them to the ny_decoration panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Cls;

namespace Launcher
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        #region UI Events

        /// <summary>
        /// Fades the background rectangle of a top-bar button out to fully transparent over 200 ms
        /// and dims its icon to 0.5 through ChangeOpacity.
        /// </summary>
        private void TopButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A hard cast, not a pattern match: the handler must be attached to a Grid that holds
            // at least one Rectangle and one Image, or the cast or First() throws.
            var grid = (System.Windows.Controls.Grid)sender;
            var border = grid.Children.OfType<System.Windows.Shapes.Rectangle>().First();
            var icon = grid.Children.OfType<System.Windows.Controls.Image>().First();

            // Animación de fade para el fondo
            var fadeAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = border.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // From is the current Opacity, which includes any running animation's value, so a
            // leave that interrupts an unfinished fade-in continues from where it is instead of
            // jumping. BeginAnimation's default handoff replaces the earlier animation on the
            // property.
            border.BeginAnimation(Rectangle.OpacityProperty, fadeAnimation);

            // Cambiar opacidad del icono
            ChangeOpacity(icon, 0.5);
        }

        /// <summary>
        /// Same layout rule as the top-bar handler: the sender must be a Grid with a Rectangle and
        /// an Image. On entry the rectangle fades to 0.15 rather than a solid fill, and the icon is
        /// raised to 0.9.
        /// </summary>
        private void CloseButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var grid = (System.Windows.Controls.Grid)sender;
            var border = grid.Children.OfType<System.Windows.Shapes.Rectangle>().First();
            var icon = grid.Children.OfType<System.Windows.Controls.Image>().First();

            // Animación de fade para el fondo
            var fadeAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = border.Opacity,
                To = 0.15,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // Starting from the live opacity keeps quick enter/leave sequences smooth. For
            // example, leaving at 0.07 halfway through the fade-in makes the fade-out run from
            // 0.07 to 0 rather than from 0.15.
            border.BeginAnimation(Rectangle.OpacityProperty, fadeAnimation);

            // Cambiar opacidad del icono
            ChangeOpacity(icon, 0.9);
        }

        /// <summary>
        /// Mirror of CloseButton_MouseEnter. It fades the rectangle back to 0 and returns the icon
        /// to 0.5.
        /// </summary>
        private void CloseButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var grid = (System.Windows.Controls.Grid)sender;
            var border = grid.Children.OfType<System.Windows.Shapes.Rectangle>().First();
            var icon = grid.Children.OfType<System.Windows.Controls.Image>().First();

            // Animación de fade para el fondo
            var fadeAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = border.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            // As on entry, the animation is replaced rather than queued, so the last event decides
            // the final opacity.
            border.BeginAnimation(Rectangle.OpacityProperty, fadeAnimation);

            // Cambiar opacidad del icono
            ChangeOpacity(icon, 0.5);
        }

        /// <summary>
        /// Gives a modal button a darker hover background and raises its border brush opacity from
        /// the resting 0.3 used by ModalButton_MouseLeave to 0.5. Senders that are not a Border are
        /// ignored.
        /// </summary>
        private void ModalButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border button)
            {
                // Color más oscuro al hacer hover (usando color cacheado)
                button.Background = CachedBrushes.DarkBgHover;

                // Hacer el borde más visible (cachear el color base)
                if (button.BorderBrush is SolidColorBrush borderBrush)
                {
                    // A new brush is built from the old brush's Color instead of setting Opacity
                    // on the existing one. This leaves any shared or frozen brush unchanged, and
                    // setting a property on a frozen brush would throw. Because Opacity is
                    // assigned rather than multiplied, repeated hovers never compound.
                    var brightBorderBrush = new SolidColorBrush(borderBrush.Color)
                    {
                        Opacity = 0.5
                    };
                    button.BorderBrush = brightBorderBrush;
                }
            }
        }

        /// <summary>
        /// Restores the resting background and sets the border brush opacity back to 0.3. Any
        /// non-SolidColorBrush border is left as it is.
        /// </summary>
        private void ModalButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border button)
            {
                // Restaurar color original (usando color cacheado)
                button.Background = CachedBrushes.DarkBg;

                // Restaurar borde original (cachear el color base)
                if (button.BorderBrush is SolidColorBrush borderBrush)
                {
                    // Only the Color is carried over from the hover brush; its 0.5 opacity is not,
                    // so the result is always 0.3 whatever the brush held before.
                    var originalBorderBrush = new SolidColorBrush(borderBrush.Color)
                    {
                        Opacity = 0.3
                    };
                    button.BorderBrush = originalBorderBrush;
                }
            }
        }

        // Eventos para el botón Cancel del modal (como un link, sin fondo visible)
        private void ModalCancelButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Brightens the cancel link's background to DarkBg and its text to TextMain. The child
            // may be a bare TextBlock or a Panel holding one.
            if (sender is Border button)
            {
                button.Background = CachedBrushes.DarkBg;
                if (button.Child is TextBlock textBlock)
                    textBlock.Foreground = CachedBrushes.TextMain;
                else if (button.Child is Panel panel)
                {
                    // Only direct children of the panel are searched, and the loop stops at the
                    // first TextBlock. Any later or nested text keeps its colour.
                    foreach (var child in panel.Children)
                    {
                        if (child is TextBlock tb)
                        {
                            tb.Foreground = CachedBrushes.TextMain;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the cancel-link hover: the background goes to DarkerBg and the first TextBlock
        /// found the same way goes back to TextGray.
        /// </summary>
        private void ModalCancelButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border button)
            {
                button.Background = CachedBrushes.DarkerBg;
                if (button.Child is TextBlock textBlock)
                    textBlock.Foreground = CachedBrushes.TextGray;
                else if (button.Child is Panel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        if (child is TextBlock tb)
                        {
                            tb.Foreground = CachedBrushes.TextGray;
                            break;
                        }
                    }
                }
            }
        }

        // Hover para tarjetas de estadísticas (Players, Max Players, Resources, Uptime)
        private void StatCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // AnimateBorderHover receives both the resting and the hover brushes for border and
            // background. The bool chooses the direction, so the enter and leave handlers pass
            // identical brush lists.
            AnimateBorderHover(sender, true,
                               CachedBrushes.WhiteA0A,      // borde normal (white/0.04)
                               CachedBrushes.WhiteA14,      // borde hover (white/0.08)
                               CachedBrushes.WhiteA05,      // fondo normal (white/0.02)
                               CachedBrushes.WhiteA0A);     // fondo hover (white/0.04)
        }

        /// <summary>
        /// Same four brushes as the enter handler with the flag set to false, so the card returns
        /// to its resting brushes.
        /// </summary>
        private void StatCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AnimateBorderHover(sender, false,
                               CachedBrushes.WhiteA0A,
                               CachedBrushes.WhiteA14,
                               CachedBrushes.WhiteA05,
                               CachedBrushes.WhiteA0A);
        }

        // Hover para botón de cerrar (barra de título - botones X de ventana)
        private void CloseXButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Close button in the title bar: a red tint behind it and its image raised to 0.9.
            // These are set instantly, with no animation.
            if (sender is Border border)
            {
                border.Background = CachedBrushes.RedTint;
                if (border.Child is System.Windows.Controls.Image img)
                    img.Opacity = 0.9;
            }
        }

        private void CloseXButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // The leave handler sets WhiteA0A unconditionally, so whatever background the
                // button had before the hover is not preserved.
                border.Background = CachedBrushes.WhiteA0A;
                if (border.Child is System.Windows.Controls.Image img)
                    img.Opacity = 0.5;
            }
        }

        // Glow intensivo en el botón SERVER STATUS Launch
        private void heroActionButton_glow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Both the sender type and a DropShadowEffect on it are required; without the effect
            // nothing happens.
            if (sender is Border border && border.Effect is System.Windows.Media.Effects.DropShadowEffect shadow)
            {
                // Aumentar opacidad del glow
                var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.45, new Duration(TimeSpan.FromMilliseconds(200)));
                // Only To and Duration are given, so the animation starts from the current glow
                // opacity. An interrupted leave therefore hands off smoothly into this one.
                shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, opacityAnimation);

                // Aumentar tamaño del glow
                var blurAnimation = new System.Windows.Media.Animation.DoubleAnimation(32, new Duration(TimeSpan.FromMilliseconds(200)));
                // The blur grows to 32 in step with the opacity, and both run for 200 ms.
                shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, blurAnimation);
            }
        }

        private void heroActionButton_glow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same guard as the enter handler. A Border whose Effect is not a DropShadowEffect is
            // skipped.
            if (sender is Border border && border.Effect is System.Windows.Media.Effects.DropShadowEffect shadow)
            {
                // Restaurar opacidad del glow
                var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(0.25, new Duration(TimeSpan.FromMilliseconds(200)));
                // Brings the glow back to 0.25 opacity from wherever the enter animation left it.
                shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, opacityAnimation);

                // Restaurar tamaño del glow
                var blurAnimation = new System.Windows.Media.Animation.DoubleAnimation(24, new Duration(TimeSpan.FromMilliseconds(200)));
                // Blur returns to 24. These resting values form the other half of the 0.45/32
                // hover values.
                shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, blurAnimation);
            }
        }

        // Hover para server badge (ONLINE)
        private void ServerBadge_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Green badge: border and background brushes move between their normal and hover tints
            // through AnimateBorderHover.
            AnimateBorderHover(sender, true,
                               CachedBrushes.GreenA1A,      // borde normal (green/0.1)
                               CachedBrushes.GreenA40,      // borde hover (green/0.25)
                               CachedBrushes.GreenA0F,      // fondo normal (green/0.06)
                               CachedBrushes.GreenA1F);     // fondo hover (green/0.12)
        }

        private void ServerBadge_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The argument list matches the enter handler, with only the direction flag changed.
            AnimateBorderHover(sender, false,
                               CachedBrushes.GreenA1A,
                               CachedBrushes.GreenA40,
                               CachedBrushes.GreenA0F,
                               CachedBrushes.GreenA1F);
        }

        // Hover para user chips (downloads/logout)
        private void UserChip_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // User chips get their own resting brushes, slightly stronger than the stat cards' on
            // the resting side, but the same hover background.
            AnimateBorderHover(sender, true,
                               CachedBrushes.WhiteA0F,      // borde normal (white/0.06)
                               CachedBrushes.WhiteA14,      // borde hover (white/0.08)
                               CachedBrushes.WhiteA06,      // fondo normal (white/0.024)
                               CachedBrushes.WhiteA0A);     // fondo hover (white/0.04)
        }

        private void UserChip_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same brushes as the enter handler, run in the leave direction.
            AnimateBorderHover(sender, false,
                               CachedBrushes.WhiteA0F,
                               CachedBrushes.WhiteA14,
                               CachedBrushes.WhiteA06,
                               CachedBrushes.WhiteA0A);
        }

        // Hover para flecha de navegación del Welcome Card
        private void WelcomeArrow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The arrow starts from a stronger resting border and background than the cards do, so
            // its hover tints are one step brighter as well.
            AnimateBorderHover(sender, true,
                               CachedBrushes.WhiteA14,      // borde normal (white/0.08)
                               CachedBrushes.WhiteA1F,      // borde hover (white/0.12)
                               CachedBrushes.WhiteA08,      // fondo normal (white/0.03)
                               CachedBrushes.WhiteA0F);     // fondo hover (white/0.06)
        }

        private void WelcomeArrow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leave direction with the same four brushes.
            AnimateBorderHover(sender, false,
                               CachedBrushes.WhiteA14,
                               CachedBrushes.WhiteA1F,
                               CachedBrushes.WhiteA08,
                               CachedBrushes.WhiteA0F);
        }

        // Hover para tarjetas de navegación (activity card, play statistics card)
        private static void CardHover_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Unlike the animated cards, this switch is instant. It sets both brushes and lifts
            // the card by one device-independent pixel. The method is static because it touches no
            // window state.
            if (sender is Border border)
            {
                border.Background = CachedBrushes.WhiteA0A;      // fondo hover (white/0.04)
                border.BorderBrush = CachedBrushes.WhiteA14;     // borde hover (white/0.08)
                // A new TranslateTransform is assigned each time, replacing any RenderTransform
                // the card had before, including one set in markup.
                border.RenderTransform = new System.Windows.Media.TranslateTransform(0, -1);
            }
        }

        private static void CardHover_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // The resting brushes are set directly and match the resting pair passed for stat
                // and news cards.
                border.Background = CachedBrushes.WhiteA05;      // fondo normal (white/0.02)
                border.BorderBrush = CachedBrushes.WhiteA0A;     // borde normal (white/0.04)
                // Resets to a zero translation rather than removing the transform. The card keeps
                // a TranslateTransform after the first hover.
                border.RenderTransform = new System.Windows.Media.TranslateTransform(0, 0);
            }
        }

        // Hover para tarjetas de noticias
        private static void NewsCardHover_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Static, like the card handlers above, and uses the same four brushes as the stat
            // cards, so news cards look identical on hover.
            AnimateBorderHover(sender, true,
                               CachedBrushes.WhiteA0A,      // borde normal (white/0.04)
                               CachedBrushes.WhiteA14,      // borde hover (white/0.08)
                               CachedBrushes.WhiteA05,      // fondo normal (white/0.02)
                               CachedBrushes.WhiteA0A);     // fondo hover (white/0.04)
        }

        private static void NewsCardHover_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leave direction with the same brushes.
            AnimateBorderHover(sender, false,
                               CachedBrushes.WhiteA0A,
                               CachedBrushes.WhiteA14,
                               CachedBrushes.WhiteA05,
                               CachedBrushes.WhiteA0A);
        }

        /// <summary>
        /// Home button: orange background and border on hover. If the child is a Path, its fill
        /// turns orange too.
        /// </summary>
        private void HomeButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                border.Background = CachedBrushes.OrangeA0F;   // fondo sutil naranja al hover
                border.BorderBrush = CachedBrushes.OrangeA40;   // borde naranja al hover
                // Only a Path placed directly as the Border's child is recoloured. Any other child
                // keeps its colour.
                if (border.Child is System.Windows.Shapes.Path path)
                    path.Fill = CachedBrushes.Orange;
            }
        }

        private void HomeButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border border)
            {
                // The resting border uses WhiteA0D, a brush that no other handler in this group
                // uses.
                border.Background = CachedBrushes.WhiteA08;     // fondo normal
                border.BorderBrush = CachedBrushes.WhiteA0D;     // borde normal
                if (border.Child is System.Windows.Shapes.Path path)
                    path.Fill = CachedBrushes.TextMuted;
            }
        }

        // Eventos de hover específicos para el botón Discord en la página de errores (con shine effect)
        private void Button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Shine sweep for a Button whose BorderBrush is a LinearGradientBrush with at least
            // three stops. Anything else returns without change.
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.BorderBrush is not LinearGradientBrush gradientBrush || gradientBrush.GradientStops.Count < 3)
                return;

            // Si el brush está congelado, clonarlo para poder animarlo
            if (gradientBrush.IsFrozen)
            {
                // Animating a frozen brush throws, and brushes from markup or resources can be
                // frozen. The clone is unfrozen, and it is assigned back so that the animated copy
                // is the one drawn.
                gradientBrush = gradientBrush.Clone();
                button.BorderBrush = gradientBrush;
            }

            // Only the first three stops move; any further stops keep their offsets.
            var gradientStop1 = gradientBrush.GradientStops[0];
            var gradientStop2 = gradientBrush.GradientStops[1];
            var gradientStop3 = gradientBrush.GradientStops[2];

            Duration duration = new Duration(TimeSpan.FromSeconds(0.3));

            var easing = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

            // All three stops head to offset 1.2, past the end of the brush, so the highlight band
            // slides fully off the right edge.
            var animation1 = new System.Windows.Media.Animation.DoubleAnimation(1.2, duration)
            {
                EasingFunction = easing
            };
            // Staggered starts of 0, 100 and 200 ms make stop 1 lead and stop 3 trail. Each run
            // lasts 300 ms, so stop 3 arrives last, 500 ms after entry.
            var animation2 = new System.Windows.Media.Animation.DoubleAnimation(1.2, duration)
            {
                BeginTime = TimeSpan.FromMilliseconds(100),
                EasingFunction = easing
            };
            var animation3 = new System.Windows.Media.Animation.DoubleAnimation(1.2, duration)
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = easing
            };

            // Each BeginAnimation replaces any leave animation still running on that stop, so a
            // fast re-entry turns the sweep around from its current offsets.
            gradientStop1.BeginAnimation(GradientStop.OffsetProperty, animation1);
            gradientStop2.BeginAnimation(GradientStop.OffsetProperty, animation2);
            gradientStop3.BeginAnimation(GradientStop.OffsetProperty, animation3);
        }

        private void Button_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // No clone here: after an enter, BorderBrush already holds the unfrozen copy assigned
            // by the enter handler.
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.BorderBrush is not LinearGradientBrush gradientBrush || gradientBrush.GradientStops.Count < 3)
                return;

            var gradientStop1 = gradientBrush.GradientStops[0];
            var gradientStop2 = gradientBrush.GradientStops[1];
            var gradientStop3 = gradientBrush.GradientStops[2];

            Duration duration = new Duration(TimeSpan.FromSeconds(0.3));

            var easing = new System.Windows.Media.Animation.PowerEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

            // The stagger is reversed on leave: stop 3 starts at once, stop 2 at 100 ms and stop 1
            // at 200 ms. This keeps the trailing stop moving first as the band sweeps back to
            // -0.5, off the left edge.
            var animation1 = new System.Windows.Media.Animation.DoubleAnimation(-0.5, duration)
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = easing
            };
            var animation2 = new System.Windows.Media.Animation.DoubleAnimation(-0.5, duration)
            {
                BeginTime = TimeSpan.FromMilliseconds(100),
                EasingFunction = easing
            };

            var animation3 = new System.Windows.Media.Animation.DoubleAnimation(-0.5, duration)
            {
                EasingFunction = easing
            };

            // As on entry, each stop's running animation is replaced, so enter and leave can
            // interrupt each other at any point.
            gradientStop1.BeginAnimation(GradientStop.OffsetProperty, animation1);
            gradientStop2.BeginAnimation(GradientStop.OffsetProperty, animation2);
            gradientStop3.BeginAnimation(GradientStop.OffsetProperty, animation3);
        }

        // Eventos de hover específicos para los botones de redes sociales en la página de errores
        private void ErrorSocialButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Requires a Button whose Content is a Grid. Other layouts are skipped silently.
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.Content is not Grid grid) return;

            // Returns early when the Grid holds no Rectangle, so a button without a highlight
            // layer is left as it is. Only the first Rectangle is used.
            var rectangles = grid.Children.OfType<Rectangle>().ToList();
            if (rectangles.Count == 0) return;

            var rectangle = rectangles.First();
            ChangeOpacity(rectangle, 0.2);
        }

        private void ErrorSocialButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same guards as the enter handler, so enter and leave always act on the same
            // rectangle.
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.Content is not Grid grid) return;

            var rectangles = grid.Children.OfType<Rectangle>().ToList();
            if (rectangles.Count == 0) return;

            var rectangle = rectangles.First();
            // Opacity 0 hides the highlight entirely, undoing the 0.2 set on entry.
            ChangeOpacity(rectangle, 0);
        }

        // Eventos de hover para el botón congelador (Freeze)
        private void FreezeButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only the background changes, between the same DarkBgHover and DarkBg pair used by
            // the modal buttons.
            if (sender is Border button)
                button.Background = CachedBrushes.DarkBgHover;
        }

        private void FreezeButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border button)
                button.Background = CachedBrushes.DarkBg;
        }

        // Eventos de hover para el botón congelador en el popup (Freeze en el modal)
        private void FreezeModalButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Identical to the main freeze button's hover. The popup copy has its own handlers but
            // the same brushes.
            if (sender is Border button)
                button.Background = CachedBrushes.DarkBgHover;
        }

        private void FreezeModalButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Border button)
                button.Background = CachedBrushes.DarkBg;
        }
        #endregion

        #region NY Decorations
        /// <summary>
        /// Returns a Task so the caller can wait until the decorations are in the visual tree
        /// before continuing.
        /// </summary>
        private async Task SetNYDecorations()
        {
            // Any exception surfacing from the awaited dispatcher call is caught and discarded, so
            // the decorations are optional. If it fails partway, ny_decoration keeps whatever
            // children were added before the failure.
            try
            {
                // Ejecutar en el thread del dispatcher y esperar a que termine
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    // One NYDecorations instance supplies all three elements and starts their
                    // animations.
                    NYDecorations NewYearsDec = new();
                    var LeftDec = NewYearsDec.GetLeftRightDec();
                    // GetLeftRightDec is called twice because a WPF element can have only one
                    // visual parent. The left and right sides each need their own element to be
                    // added to ny_decoration.
                    var RightDec = NewYearsDec.GetLeftRightDec();
                    var TopDec = NewYearsDec.GetTopDec();

                    // Both side pieces hang from the top, one pinned to each horizontal edge of
                    // ny_decoration.
                    LeftDec.VerticalAlignment = VerticalAlignment.Top;
                    RightDec.VerticalAlignment = VerticalAlignment.Top;
                    LeftDec.HorizontalAlignment = HorizontalAlignment.Left;
                    RightDec.HorizontalAlignment = HorizontalAlignment.Right;
                    // Animations are started before the elements are added. The three Add calls
                    // come last in the delegate.
                    NewYearsDec.StartAnimLeftRight(LeftDec);
                    NewYearsDec.StartAnimLeftRight(RightDec);
                    NewYearsDec.StartAnimTop(TopDec);
                    ny_decoration.Children.Add(LeftDec);
                    ny_decoration.Children.Add(RightDec);
                    ny_decoration.Children.Add(TopDec);
                }));
            }
            catch (Exception) { }

            // Liberar el hilo para que la UI pueda renderizar
            await Task.Yield();
        }
        #endregion
    }
}
