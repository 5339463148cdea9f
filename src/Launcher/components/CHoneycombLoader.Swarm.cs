using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Launcher.components
{
    /// <summary>
    /// The dots and the labels of CHoneycombLoader. Of the 24 dots, 6 glide along an inner hexagon
    /// and 18 (three a side) along an outer one, in opposite directions, with a brightness wave
    /// running round each ring. The labels count the user's clicks and key presses per second.
    /// </summary>
    public partial class CHoneycombLoader
    {
        private const int InnerDots = 6;
        private const double InnerSidesPerSecond = 0.5, OuterSidesPerSecond = -0.3;

        private void AssembleSwarm()
        {
            if (motionField != null || Content is not Panel host)
                return;

            motionField = new Canvas { IsHitTestVisible = false };
            var fill = new SolidColorBrush(Color.FromRgb(252, 166, 63));
            fill.Freeze();
            for (var i = 0; i < swarmDeck.Length; i++)
            {
                swarmDeck[i] = new Ellipse { Fill = fill };
                motionField.Children.Add(swarmDeck[i]);
            }

            host.Children.Insert(0, motionField);
            motionField.SizeChanged += MotionFieldSizeChanged;
        }

        private void MotionFieldSizeChanged(object sender, SizeChangedEventArgs e) => RepositionAllParticles();

        private void RepositionAllParticles()
        {
            if (motionField == null)
                return;

            var size = DotDiameter;
            var radius = Math.Min(motionField.ActualWidth, motionField.ActualHeight) / 2 - size / 2;
            if (radius <= 0)
                return;

            // Live numbers ("12 CPS") are wider than the idle icons, so the inner ring makes room.
            var innerRadius = radius * (_asyncLabels ? 0.6 : 0.45);
            var seconds = _animationClock.TotalSeconds;
            var outerDots = swarmDeck.Length - InnerDots;
            for (var i = 0; i < swarmDeck.Length; i++)
            {
                var inner = i < InnerDots;
                var index = inner ? i : i - InnerDots;
                var count = inner ? InnerDots : outerDots;
                // Position on the ring in hexagon sides (0..6).
                var along = index * 6.0 / count + seconds * (inner ? InnerSidesPerSecond : OuterSidesPerSecond);
                var point = HexPoint(along, inner ? innerRadius : radius);

                var dot = swarmDeck[i];
                dot.Width = dot.Height = size;
                dot.Opacity = 0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(2 * Math.PI * (seconds * 0.8 - (double)index / count)));
                Canvas.SetLeft(dot, motionField.ActualWidth / 2 + point.X - size / 2);
                Canvas.SetTop(dot, motionField.ActualHeight / 2 + point.Y - size / 2);
            }
        }

        /// <summary>The point at 'along' sides round a pointy-top hexagon of the given radius.</summary>
        private static Point HexPoint(double along, double radius)
        {
            along = (along % 6 + 6) % 6;
            var side = (int)Math.Floor(along);
            var share = along - side;
            Point Corner(int k) => new(radius * Math.Cos((k * 60 - 90) * Math.PI / 180), radius * Math.Sin((k * 60 - 90) * Math.PI / 180));
            Point from = Corner(side), to = Corner(side + 1);
            return new Point(from.X + (to.X - from.X) * share, from.Y + (to.Y - from.Y) * share);
        }

        private void DetachRenderHook()
        {
            if (motionField == null)
                return;

            motionField.SizeChanged -= MotionFieldSizeChanged;
            (Content as Panel)?.Children.Remove(motionField);
            motionField.Children.Clear();
            motionField = null;
        }

        private void CancelStats()
        {
            cpsCancelToken?.Cancel();
            cpsCancelToken?.Dispose();
            cpsCancelToken = null;
        }

        /// <summary>
        /// Every 250 ms shows the clicks and key presses of the last second in the loader's window,
        /// until cancelled, replaced by a newer loop, or the animation stops.
        /// </summary>
        private async Task PollingLoop(CancellationToken token)
        {
            var clicks = new Queue<DateTime>();
            var keys = new Queue<DateTime>();
            MouseButtonEventHandler onClick = (_, _) => clicks.Enqueue(DateTime.UtcNow);
            KeyEventHandler onKey = (_, _) => keys.Enqueue(DateTime.UtcNow);
            UIElement source = (UIElement?)Window.GetWindow(this) ?? this;
            source.PreviewMouseDown += onClick;
            source.PreviewKeyDown += onKey;
            _asyncLabels = true;
            try
            {
                while (!token.IsCancellationRequested && cpsCancelToken?.Token == token)
                {
                    var since = DateTime.UtcNow.AddSeconds(-1);
                    while (clicks.Count > 0 && clicks.Peek() < since) clicks.Dequeue();
                    while (keys.Count > 0 && keys.Peek() < since) keys.Dequeue();
                    clicksPerSecText.Text = $"{clicks.Count} CPS";
                    K_PS_text_.Text = $"{keys.Count} KPS";

                    await Task.Delay(250);
                    if (!_frameDriver.IsEnabled)
                        break;
                }
            }
            finally
            {
                source.PreviewMouseDown -= onClick;
                source.PreviewKeyDown -= onKey;
                // Unless a newer loop owns the labels now, they go back to the idle icons.
                if (cpsCancelToken == null || cpsCancelToken.Token == token)
                {
                    _asyncLabels = false;
                    ResetLabels();
                    RepositionAllParticles();
                }
            }
        }
    }
}
