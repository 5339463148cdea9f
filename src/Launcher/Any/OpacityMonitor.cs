/*
 * Ties an element's Visibility to its Opacity, so that fading to zero collapses the element and
 * any other opacity shows it again.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Launcher.Any
{
    public class OpacityMonitor
    {
        public static void Monitor(UIElement element)
        {
            ArgumentNullException.ThrowIfNull(element, nameof(element));

            DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(UIElement.OpacityProperty, typeof(UIElement));

            if (descriptor == null) return;

            // Each call adds one more handler for the element; none is removed here.
            descriptor.AddValueChanged(element, (sender, e) =>
            {
                // An exact comparison: 0.01 stays Visible, and only a fade that ends at 0
                // collapses.
                if (element.Opacity == 0)
                    element.Visibility = Visibility.Collapsed;
                else
                    element.Visibility = Visibility.Visible;
            });
        }
    }
}
