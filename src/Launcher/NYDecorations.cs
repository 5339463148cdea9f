using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Cls
{
    /// <summary>
    /// New-Year decorations drawn with shapes: a hanging garland with a snowflake for the side
    /// edges and a sagging garland of bulbs along the top. Each Get call builds a new element.
    /// </summary>
    public class NYDecorations
    {
        /// <summary>From 20 December to 10 January, local date.</summary>
        public static bool IsNewYear
        {
            get
            {
                var now = DateTime.Now;
                // Both bounds are inclusive: 20–31 December and 1–10 January.
                return (now.Month == 12 && now.Day >= 20) || (now.Month == 1 && now.Day <= 10);
            }
        }

        public static Color BlueColor { get; } = Color.FromRgb(0x4F, 0xC3, 0xF7);

        /// <summary>
        /// Bulb i takes colour i modulo the count, so the order sets the colour sequence along each
        /// garland.
        /// </summary>
        private static readonly Color[] BulbColors =
        {
            BlueColor,
            Color.FromRgb(252, 166, 63),
            Color.FromRgb(255, 59, 92),
            Color.FromRgb(62, 176, 93),
            Color.FromRgb(255, 236, 140)
        };

        private const double TopWidth = 640, TopHeight = 32;

        /// <summary>A 60×190 strand hanging from its top centre, ending in a snowflake.</summary>
        public FrameworkElement GetLeftRightDec()
        {
            var canvas = NewCanvas(60, 190);
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M30,0 C22,30 38,60 30,90 C22,120 38,140 30,160"),
                Stroke = new SolidColorBrush(Color.FromArgb(0x66, 255, 255, 255)),
                StrokeThickness = 1.2
            });
            for (var i = 0; i < 5; i++)
                AddBulb(canvas, i % 2 == 0 ? 26 : 34, 22 + i * 30, 9, BulbColors[i % BulbColors.Length]);
            AddSnowflake(canvas, 30, 172, 12);
            return canvas;
        }

        /// <summary>A garland sagging in three loops across the top, centred.</summary>
        public FrameworkElement GetTopDec()
        {
            var canvas = NewCanvas(TopWidth, TopHeight);
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M0,2 Q106,36 213,2 Q320,36 427,2 Q534,36 640,2"),
                Stroke = new SolidColorBrush(Color.FromArgb(0x66, 255, 255, 255)),
                StrokeThickness = 1.2
            });
            // Bulbs hang from the quadratic curves: y(t) = 2 + 68·t·(1−t) over each loop.
            for (var i = 0; i < 18; i++)
            {
                // Eighteen bulbs from x 18 to 622, about 35.5 apart.
                var x = 18 + i * (TopWidth - 36) / 17;
                // t is the position within the loop of width 640/3: at x ≈ 106.7, t = 0.5 and the
                // bulb hangs at y 18, the lowest point of the sag.
                var t = x % (TopWidth / 3) / (TopWidth / 3);
                AddBulb(canvas, x, 1 + 68 * t * (1 - t), 8, BulbColors[i % BulbColors.Length]);
            }
            return canvas;
        }

        /// <summary>Swings the strand ±4° around its top centre, forever.</summary>
        public void StartAnimLeftRight(FrameworkElement element)
        {
            var rotate = new RotateTransform(-4);
            // Origin (0.5, 0) is the top centre, so the strand pivots where it hangs.
            element.RenderTransformOrigin = new Point(0.5, 0);
            element.RenderTransform = rotate;
            // From −4° to 4° in 2.6 s and back, one full swing every 5.2 s.
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-4, 4, TimeSpan.FromSeconds(2.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
            Twinkle(element);
        }

        /// <summary>Makes the bulbs twinkle one after another, forever.</summary>
        public void StartAnimTop(FrameworkElement element) => Twinkle(element);

        private static void Twinkle(FrameworkElement element)
        {
            if (element is not Panel panel)
                return;
            // Only ellipses twinkle; the strand and the snowflake are Paths and stay lit.
            var bulbs = panel.Children.OfType<Ellipse>().ToList();
            for (var i = 0; i < bulbs.Count; i++)
            {
                // Starts are staggered 270 ms apart modulo 1800: bulbs 0–6 start at 0 to 1620 ms,
                // bulb 7 at 90 ms.
                bulbs[i].BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.9))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 270 % 1800)
                });
            }
        }

        private static Canvas NewCanvas(double width, double height) => new()
        {
            Width = width,
            Height = height,
            IsHitTestVisible = false
        };

        private static void AddBulb(Canvas canvas, double x, double y, double size, Color color)
        {
            var bulb = new Ellipse
            {
                Width = size,
                Height = size * 1.25,
                Fill = new RadialGradientBrush(Colors.White, color) { GradientOrigin = new Point(0.35, 0.3) }
            };
            // x is the bulb's centre and y its top edge.
            Canvas.SetLeft(bulb, x - size / 2);
            Canvas.SetTop(bulb, y);
            canvas.Children.Add(bulb);
        }

        /// <summary>Six arms, each with a pair of short branches.</summary>
        private static void AddSnowflake(Canvas canvas, double cx, double cy, double r)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                for (var k = 0; k < 6; k++)
                {
                    // Arms are 60° apart; each pair of branches leaves the arm at 0.6·r and
                    // reaches 0.85·r, 0.45 rad to either side.
                    var a = k * Math.PI / 3;
                    Point At(double len, double angle) => new(cx + len * Math.Cos(angle), cy + len * Math.Sin(angle));
                    // Figures are neither filled nor closed, so only their strokes are drawn.
                    ctx.BeginFigure(new Point(cx, cy), false, false);
                    ctx.LineTo(At(r, a), true, false);
                    ctx.BeginFigure(At(r * 0.6, a), false, false);
                    ctx.LineTo(At(r * 0.85, a + 0.45), true, false);
                    ctx.BeginFigure(At(r * 0.6, a), false, false);
                    ctx.LineTo(At(r * 0.85, a - 0.45), true, false);
                }
            }
            geometry.Freeze();
            canvas.Children.Add(new Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(BlueColor),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }
    }
}
