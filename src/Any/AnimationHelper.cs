/*
 * Runs WPF property animations in two ways. The Animate* and Change* methods call BeginAnimation
 * at once, which replaces whatever is already animating that property. The *Animation methods
 * return a new Storyboard bound to an element and property path, and the caller must Begin it.
 * Every animation defaults to 150 ms with an ease-in-out PowerEase. The immediate methods reuse
 * one frozen ease and a cached Duration, while each Storyboard builder creates its own unfrozen
 * ease. The border and brush helpers take durations in milliseconds and send colour changes
 * through AnimateColor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Any
{
    public static class AnimationHelper
    {
        /// <summary>
        /// Used whenever a caller passes no duration, both through the cached Duration below and in
        /// every Storyboard builder.
        /// </summary>
        public static TimeSpan AnimationDuration { get; } = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// Static initializers run in textual order, so AnimationDuration is already set when this
        /// is built; moving this field above it would capture a zero TimeSpan.
        /// </summary>
        private static readonly Duration _cachedDuration = new Duration(AnimationDuration);
        private static readonly PowerEase _cachedEase = new PowerEase { EasingMode = EasingMode.EaseInOut };

        static AnimationHelper()
        {
            // Freezing makes the shared ease read-only, so every animation from the immediate
            // methods can hold the same instance.
            _cachedEase.Freeze();
        }

        /// <summary>
        /// When duration is null the animation takes 150 ms; it starts from the property's current
        /// value, including a value that is mid-animation.
        /// </summary>
        public static void AnimateColor(DependencyObject target, DependencyProperty property, Color toColor, Duration? duration = null)
        {
            var anim = new ColorAnimation(toColor, duration ?? _cachedDuration)
            {
                EasingFunction = _cachedEase
            };

            // A target that does not implement IAnimatable is ignored without an error, so nothing
            // animates and the property keeps its value.
            if (target is IAnimatable animatable)
                animatable.BeginAnimation(property, anim);
        }

        public static void AnimateDouble(DependencyObject target, DependencyProperty property, double toValue, Duration? duration = null, double? fromValue = null)
        {
            var anim = new DoubleAnimation(toValue, duration ?? _cachedDuration)
            {
                EasingFunction = _cachedEase
            };

            // Without From the animation continues from the current value; with From it jumps
            // first, e.g. fromValue 0 and toValue 1 makes the element fade in from fully
            // transparent.
            if (fromValue.HasValue)
                anim.From = fromValue;

            if (target is IAnimatable animatable)
                animatable.BeginAnimation(property, anim);
        }

        /// <summary>
        /// Always animates Margin, whatever the caller's intent; the element type guarantees
        /// BeginAnimation is available.
        /// </summary>
        public static void AnimateThickness(FrameworkElement target, Thickness toValue, Duration? duration = null)
        {
            var anim = new ThicknessAnimation(toValue, duration ?? _cachedDuration)
            {
                EasingFunction = _cachedEase
            };

            target.BeginAnimation(FrameworkElement.MarginProperty, anim);
        }

        public static void AnimateWidth(FrameworkElement target, double toValue, Duration? duration = null)
        {
            var anim = new DoubleAnimation(toValue, duration ?? _cachedDuration)
            {
                EasingFunction = _cachedEase
            };

            target.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// Opacity changes made here also trigger OpacityMonitor's Visibility switching if that is
        /// attached to the element.
        /// </summary>
        public static void AnimateOpacity(UIElement target, double toValue, Duration? duration = null)
        {
            var anim = new DoubleAnimation(toValue, duration ?? _cachedDuration)
            {
                EasingFunction = _cachedEase
            };

            target.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        public static void CancelAnimation(DependencyObject target, DependencyProperty property)
        {
            // Passing null removes the property's animations, so it returns to its base
            // (non-animated) value instead of holding the last animated one.
            if (target is IAnimatable animatable)
                animatable.BeginAnimation(property, null);
        }

        /// <summary>
        /// Both wrappers return a Storyboard that has not started, with no From, using the overload
        /// whose duration defaults to 150 ms.
        /// </summary>
        public static Storyboard OpacityAnimation(FrameworkElement element, double opacity, TimeSpan? duration = default) => DoubleAnimation(element, opacity, new PropertyPath("Opacity"), duration);

        public static Storyboard WidthAnimation(FrameworkElement element, double width, TimeSpan? duration = default) => DoubleAnimation(element, width, new PropertyPath("Width"), duration);

        public static Storyboard MarginAnimation(FrameworkElement element, Thickness newMargin, TimeSpan? duration = default)
        {
            duration ??= AnimationDuration;

            var storyboard = new Storyboard();

            // Each builder creates a fresh, unfrozen ease instead of the shared one; the
            // Storyboard targets the element directly rather than by name.
            var animationX = new ThicknessAnimation(newMargin, duration.Value)
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(animationX, element);
            Storyboard.SetTargetProperty(animationX, new PropertyPath("Margin"));

            storyboard.Children.Add(animationX);

            return storyboard;
        }

        /// <summary>
        /// propertyPath must lead to a Color, e.g. "(Border.Background).(SolidColorBrush.Color)"; a
        /// frozen brush on that path cannot be animated.
        /// </summary>
        public static Storyboard ColorAnimation(FrameworkElement element, Color newColor, PropertyPath propertyPath, TimeSpan? duration = default)
        {
            duration ??= AnimationDuration;

            var storyboard = new Storyboard();

            var animationX = new ColorAnimation(newColor, duration.Value)
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(animationX, element);
            Storyboard.SetTargetProperty(animationX, propertyPath);

            storyboard.Children.Add(animationX);

            return storyboard;
        }

        public static Storyboard TransformAngleAnimation(FrameworkElement element, double newAngle, TimeSpan? duration = default)
        {
            duration ??= AnimationDuration;

            var storyboard = new Storyboard();

            var animationX = new DoubleAnimation(newAngle, duration.Value)
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(animationX, element);
            // This path only resolves when RenderTransform holds a transform with an Angle
            // property, such as RotateTransform; otherwise Begin fails to resolve the target.
            Storyboard.SetTargetProperty(animationX, new PropertyPath("RenderTransform.Angle"));

            storyboard.Children.Add(animationX);

            return storyboard;
        }

        public static Storyboard DoubleAnimation(FrameworkElement element, double newValue, PropertyPath propertyPath, TimeSpan? duration = default, double? currentValue = default)
        {
            duration ??= AnimationDuration;

            var storyboard = new Storyboard();

            var animation = new DoubleAnimation(newValue, duration.Value)
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };

            // Setting From makes the Storyboard restart from currentValue each time it begins,
            // rather than from wherever the property is.
            if (currentValue.HasValue)
                animation.From = currentValue;

            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, propertyPath);

            storyboard.Children.Add(animation);

            return storyboard;
        }

        /// <summary>
        /// Note the argument order: currentValue comes before newValue here, and is forwarded as
        /// the From value of the main overload.
        /// </summary>
        public static Storyboard DoubleAnimation(FrameworkElement element, double currentValue, double newValue, PropertyPath propertyPath, TimeSpan? duration = default) =>
            DoubleAnimation(element, newValue, propertyPath, duration, currentValue);

        /// <summary>
        /// Defaults to 200 ms, unlike the 150 ms used by the other methods when no duration is
        /// given.
        /// </summary>
        public static void ChangeOpacity(UIElement element, double opacity, int durationMs = 200) =>
            AnimateOpacity(element, opacity, TimeSpan.FromMilliseconds(durationMs));

        /// <summary>Animates the Margin.</summary>
        public static void ChangeThickness(FrameworkElement element, Thickness margin) => AnimateThickness(element, margin);

        /// <summary>
        /// Uses the 150 ms default and the shared frozen ease.
        /// </summary>
        public static void ChangeWidth(FrameworkElement element, double width) => AnimateWidth(element, width);

        /// <summary>
        /// A frozen or non-solid BorderBrush cannot be animated, so it is first replaced by a new
        /// SolidColorBrush of its colour (transparent when it had none).
        /// </summary>
        public static void AnimateBorderColor(Border border, Color color, int durationMs)
        {
            // Examples: a frozen red brush becomes a new red brush, and a gradient brush becomes a
            // transparent one, so the colour animation then starts from transparent.
            if (border.BorderBrush is not SolidColorBrush brush || brush.IsFrozen)
            {
                brush = new SolidColorBrush((border.BorderBrush as SolidColorBrush)?.Color ?? Colors.Transparent);
                // The new brush is assigned before animating so that the border draws the brush
                // being animated.
                border.BorderBrush = brush;
            }

            AnimateBrushColor(brush, color, durationMs);
        }

        /// <summary>
        /// The brush itself is animated, so any other element that uses the same brush instance
        /// changes colour too.
        /// </summary>
        public static void AnimateBrushColor(SolidColorBrush brush, Color color, int durationMs) =>
            AnimateColor(brush, SolidColorBrush.ColorProperty, color, TimeSpan.FromMilliseconds(durationMs));
    }
}
