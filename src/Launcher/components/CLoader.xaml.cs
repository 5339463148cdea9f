/*
 * Shows a loading spinner by rotating SpinnerRotation from 0 to 360 degrees once a second,
 * forever, using one storyboard built in the constructor. Loaded, IsVisibleChanged and Unloaded
 * start and stop it, so the spin runs only while the control is visible. During the New Year
 * period the gradient is recoloured blue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Launcher.components
{
    public partial class CLoader : UserControl
    {
        private Storyboard? _spinStoryboard;

        public CLoader()
        {
            InitializeComponent();

            // На Новый год — голубой спиннер
            if (Cls.NYDecorations.IsNewYear)
            {
                // Indexes 0 and 1 require the gradient declared in XAML to have at least two
                // stops.
                SpinnerGradient.GradientStops[0].Color = (Color)ColorConverter.ConvertFromString("#4FC3F7");
                SpinnerGradient.GradientStops[1].Color = (Color)ColorConverter.ConvertFromString("#29B6F6");
            }

            // Создаём анимацию и storyboard один раз
            var spinAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(spinAnimation, SpinnerRotation);
            Storyboard.SetTargetProperty(spinAnimation, new PropertyPath(RotateTransform.AngleProperty));

            _spinStoryboard = new Storyboard();
            _spinStoryboard.Children.Add(spinAnimation);

            // Автоматический старт/стоп при видимости
            Loaded += (s, e) => { if (IsVisible) RunAnimation(); };
            Unloaded += (s, e) => StopAnimation();
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible) RunAnimation();
                else StopAnimation();
            };
        }

        public void RunAnimation()
        {
            if (!IsVisible) return;
            // Passing true makes the storyboard controllable, which the Stop(this) call in
            // StopAnimation needs. Each Begin restarts the spin from 0 degrees.
            _spinStoryboard!.Begin(this, true);
        }

        public void StopAnimation()
        {
            _spinStoryboard!.Stop(this);
        }
    }
}
