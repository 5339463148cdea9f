/*
 * Animates a loader whose motion is driven by a DispatcherTimer at Render priority rather than a
 * storyboard. On each tick, AnimateMotionFrame adds the wall-clock time since the previous tick to
 * _animationClock and calls RepositionAllParticles. The first tick after a start, and the first
 * after a stop, only set a new baseline, so time spent stopped is not counted. Loaded calls
 * AssembleSwarm and marks the control ready; Unloaded clears that flag, stops the timer and calls
 * DetachRenderHook. AsyncLabels starts PollingLoop with a fresh cancellation token while the timer
 * runs; turning it off calls CancelStats and restores the label placeholders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Launcher.components
{
    /// <summary>
    /// User control that renders an animated honeycomb/swarm loader with orbiting dots.
    /// </summary>
    public partial class CHoneycombLoader : UserControl
    {
        private readonly DispatcherTimer _frameDriver;
        /// <summary>
        /// Total animated time passed to the particle layout; it is reset on load and on each start
        /// of the animation.
        /// </summary>
        private TimeSpan _animationClock = TimeSpan.Zero;
        /// <summary>
        /// A null value means the next tick only records the time and does not advance the clock.
        /// </summary>
        private DateTime? _playbackBaseline;
        /// <summary>
        /// True between Loaded and Unloaded; it decides whether StopAnimation repositions the
        /// particles and whether StartAnimation resets the clock.
        /// </summary>
        private bool _controlReady;

        private readonly Ellipse[] swarmDeck = new Ellipse[24];
        private Canvas? motionField;

        private bool _asyncLabels;
        /// <summary>
        /// Replaced on each start of the polling loop.
        /// </summary>
        private CancellationTokenSource? cpsCancelToken;

        /// <summary>Floating point value for the drawn dot diameter.</summary>
        public static readonly DependencyProperty DotDiameterProperty =
            DependencyProperty.Register(
                nameof(DotDiameter),
                typeof(double),
                typeof(CHoneycombLoader),
                new FrameworkPropertyMetadata(9d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Enables dynamic labels that refresh while the animation runs.</summary>
        public static readonly DependencyProperty AsyncLabelsProperty =
            DependencyProperty.Register(
                nameof(AsyncLabels),
                typeof(bool),
                typeof(CHoneycombLoader),
                new FrameworkPropertyMetadata(false, AsyncLabelsChanged));

        public CHoneycombLoader()
        {
            InitializeComponent();
            Loaded += HandleControlLoaded;
            Unloaded += HandleControlUnloaded;

            // Created here but not started; StartAnimation starts it.
            _frameDriver = new DispatcherTimer(DispatcherPriority.Render);
            _frameDriver.Tick += AnimateMotionFrame;
        }

        public double DotDiameter
        {
            get => (double)GetValue(DotDiameterProperty);
            set => SetValue(DotDiameterProperty, value);
        }

        public bool AsyncLabels
        {
            get => (bool)GetValue(AsyncLabelsProperty);
            set => SetValue(AsyncLabelsProperty, value);
        }

        private static void AsyncLabelsChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            ((CHoneycombLoader)target).RefreshLabelMode((bool)args.NewValue);
        }

        #region Lifecycle

        /// <summary>
        /// Resets the clock so the animation begins from zero every time the control is loaded,
        /// including when StartAnimation ran before load.
        /// </summary>
        private void HandleControlLoaded(object sender, RoutedEventArgs e)
        {
            AssembleSwarm();
            _controlReady = true;
            _animationClock = TimeSpan.Zero;
            _playbackBaseline = null;
            RepositionAllParticles();
        }

        private void HandleControlUnloaded(object sender, RoutedEventArgs e)
        {
            _controlReady = false;
            StopAnimation();
            DetachRenderHook();
        }

        #endregion

        private void RefreshLabelMode(bool enabled)
        {
            // Turning the labels on while the timer is stopped does nothing here; StartAnimation
            // starts the polling loop later.
            if (!enabled)
            {
                CancelStats();
                ResetLabels();
            }
            else if (_frameDriver.IsEnabled)
            {
                cpsCancelToken = new CancellationTokenSource();
                _ = PollingLoop(cpsCancelToken.Token);
            }
        }

        private void ResetLabels()
        {
            clicksPerSecText.Text = "🎹";
            K_PS_text_.Text = "🕹️";
        }

        /// <summary>
        /// Starts animation and optionally enables dynamic labels.
        /// </summary>
        public void StartAnimation(bool enableAsyncLabels)
        {
            // The change callback fires only when the value actually changes. If the timer is
            // already running, this call has no further effect.
            AsyncLabels = enableAsyncLabels;

            if (_frameDriver.IsEnabled)
                return;

            if (AsyncLabels)
            {
                cpsCancelToken = new CancellationTokenSource();
                _ = PollingLoop(cpsCancelToken.Token);
            }

            // Before load, the timer starts without a clock reset; HandleControlLoaded resets the
            // clock when the control is loaded.
            if (!_controlReady)
            {
                _frameDriver.Start();
                return;
            }

            _animationClock = TimeSpan.Zero;
            _playbackBaseline = null;
            _frameDriver.Start();
        }

        /// <summary>
        /// Starts the honeycomb animation.
        /// </summary>
        public void StartAnimation() => StartAnimation(false);

        /// <summary>
        /// Stops the honeycomb animation.
        /// </summary>
        public void StopAnimation()
        {
            if (!_frameDriver.IsEnabled)
                return;

            // Stopping the timer with _controlReady set redraws the particles once at the current
            // clock. Clearing the baseline makes the next start begin with a timing-only tick.
            _frameDriver.Stop();

            if (_controlReady)
                RepositionAllParticles();

            _playbackBaseline = null;
        }

        private void AnimateMotionFrame(object? sender, EventArgs e)
        {
            // Example: the first tick sets the baseline and draws at time zero; a tick 16 ms later
            // adds 16 ms to the clock and moves the baseline forward.
            if (_playbackBaseline == null)
            {
                _playbackBaseline = DateTime.UtcNow;
                _animationClock = TimeSpan.Zero;
                RepositionAllParticles();
                return;
            }

            _animationClock += DateTime.UtcNow - _playbackBaseline.Value;
            _playbackBaseline = DateTime.UtcNow;

            RepositionAllParticles();
        }
    }
}
