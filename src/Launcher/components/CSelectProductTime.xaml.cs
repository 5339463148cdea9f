/*
 * Shows one selectable pill per price entry, each with a duration label and an amount with
 * currency, and keeps one of them selected. LoadDurations builds the pills and selects the first.
 * Clicks and SetTimeValue both go through SelectPill, which animates the old pill to inactive
 * colors and the new one to active colors, then raises SelectedIndex with the chosen price. Prices
 * and pillBorders share positions, and SIndex with SelectedPrice form the selection state that
 * every handler reads.
 */
namespace Launcher.components;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

public partial class CSelectProductTime : UserControl
{
    public int MaxCount { get; set; } = 6;
    public int SIndex { get; set; } = 0;
    public CProductPrice? SelectedPrice { get; set; } = null;
    private bool PresedTimeControl = false;

    /// <summary>
    /// Holds the list passed to LoadDurations itself, not a copy; SelectPill bounds-checks against
    /// its count.
    /// </summary>
    private List<CProductPrice> Prices { get; set; } = new();

    // colores
    private static readonly Color ActiveBg = Color.FromArgb(20, 252, 166, 63);
    /// <summary>
    /// Active and inactive groups give the background, border and text colors a pill animates
    /// between.
    /// </summary>
    private static readonly Color ActiveBorder = Color.FromArgb(63, 252, 166, 63);
    private static readonly Color ActiveText = Color.FromRgb(252, 166, 63);
    private static readonly Color InactiveBg = Color.FromArgb(7, 255, 255, 255);
    private static readonly Color InactiveBorder = Color.FromArgb(15, 255, 255, 255);
    private static readonly Color InactiveText = Color.FromRgb(136, 136, 136);
    private static readonly Color HoverBg = Color.FromArgb(12, 255, 255, 255);

    public Color EnterCursor { get; set; } = Color.FromRgb(255, 179, 64);
    public Color NormalCursor { get; set; } = Color.FromRgb(255, 179, 64);
    public Color SelectedCursor { get; set; } = Color.FromRgb(255, 179, 64);

    /// <summary>
    /// Pills in the order of Prices, so pillBorders[i] is the visual for Prices[i].
    /// </summary>
    private List<Border> pillBorders = new();

    public CSelectProductTime()
    {
        InitializeComponent();
    }

    public void Clear()
    {
        // Resets state without raising SelectedIndex, so listeners keep the last price they were
        // given.
        SelectedPrice = null;
        Prices.Clear();
        SIndex = 0;
        pillsContainer.Items.Clear();
        pillBorders.Clear();

    }

    public void LoadDurations(List<CProductPrice> prices)
    {
        Prices = prices;
        SIndex = 0;
        // First throws on an empty list, and it runs before the old pills are cleared.
        SelectedPrice = prices.First();
        pillsContainer.Items.Clear();
        pillBorders.Clear();
        // Language is read once per load; changing it later does not relabel existing pills.
        var lang = Cls.Settings.Instance.Language;

        for (int i = 0; i < prices.Count; i++)
        {
            var price = prices[i];
            // Copied per iteration because the closures below would otherwise all share the one
            // loop variable and see its final value.
            var index = i;

            string durationText = FormatDuration(price, lang);
            string priceText = $"{price.Amount} {price.Currency}";

            // Contenido de la pill
            var durationBlock = new TextBlock
            {
                Text = durationText,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            var priceBlock = new TextBlock
            {
                Text = priceText,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Opacity = 0.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            var pillContent = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            pillContent.Children.Add(durationBlock);
            pillContent.Children.Add(priceBlock);

            // SIndex was just reset to 0, so only the first pill starts active.
            bool isActive = (i == SIndex);

            // Borde (pill)
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 8, 6),
                MinWidth = 80,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(isActive ? ActiveBg : InactiveBg),
                BorderBrush = new SolidColorBrush(isActive ? ActiveBorder : InactiveBorder),
                BorderThickness = new Thickness(1),
                Child = pillContent,
                Tag = index
            };

            // Color inicial de texto
            Color initialText = isActive ? ActiveText : InactiveText;
            durationBlock.Foreground = new SolidColorBrush(initialText);
            priceBlock.Foreground = new SolidColorBrush(initialText);

            // Click
            pill.MouseLeftButtonDown += (s, e) =>
            {
                SelectPill(index);
            };

            // Hover (efecto visual con animación)
            pill.MouseEnter += (s, e) =>
            {
                // Hover tints only unselected pills, so the active background is never
                // overwritten.
                if (index != SIndex)
                {
                    AnimateColor(pill, Border.BackgroundProperty, HoverBg, 150);
                }
            };
            pill.MouseLeave += (s, e) =>
            {
                if (index != SIndex)
                {
                    AnimateColor(pill, Border.BackgroundProperty, InactiveBg, 150);
                }
            };

            pillBorders.Add(pill);
            pillsContainer.Items.Add(pill);
        }

        // triggerear evento inicial si lo tiene
        SelectedIndex?.Invoke(SelectedPrice);
    }

    private void SelectPill(int index)
    {
        // Out-of-range indexes are ignored with no state change.
        if (index < 0 || index >= Prices.Count) return;

        // Selecting the current pill again skips the deactivation but still replays the active
        // animation and raises the event.
        int oldIndex = SIndex;
        SIndex = index;
        SelectedPrice = Prices[index];

        // Desactivar la pill anterior
        if (oldIndex >= 0 && oldIndex < pillBorders.Count && oldIndex != index)
        {
            var oldPill = pillBorders[oldIndex];
            AnimateColor(oldPill, Border.BackgroundProperty, InactiveBg, 200);
            AnimateColor(oldPill, Border.BorderBrushProperty, InactiveBorder, 200);
            AnimateTextColor(oldPill, InactiveText, 200);
        }

        // Activar la nueva pill
        var newPill = pillBorders[index];
        AnimateColor(newPill, Border.BackgroundProperty, ActiveBg, 200);
        AnimateColor(newPill, Border.BorderBrushProperty, ActiveBorder, 200);
        AnimateTextColor(newPill, ActiveText, 200);

        // Listeners get the price object, not the index.
        SelectedIndex?.Invoke(SelectedPrice);
    }

    private void AnimateColor(Border border, DependencyProperty prop, Color targetColor, double ms)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(ms));
        var ease = new PowerEase { EasingMode = EasingMode.EaseOut };

        var animation = new ColorAnimation(targetColor, duration) { EasingFunction = ease };

        // Each animation runs on a fresh unfrozen copy of the current color, so a frozen brush can
        // be animated and no brush is shared with another pill; only Background and BorderBrush
        // are handled, and non-solid brushes are left as they are.
        if (prop == Border.BackgroundProperty)
        {
            if (border.Background is SolidColorBrush bg)
            {
                var brush = new SolidColorBrush(bg.Color);
                border.Background = brush;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }
        else if (prop == Border.BorderBrushProperty)
        {
            if (border.BorderBrush is SolidColorBrush bd)
            {
                var brush = new SolidColorBrush(bd.Color);
                border.BorderBrush = brush;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }
    }

    private void AnimateTextColor(Border pill, Color targetColor, double ms)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(ms));
        var ease = new PowerEase { EasingMode = EasingMode.EaseOut };
        var animation = new ColorAnimation(targetColor, duration) { EasingFunction = ease };

        // Expects the pill layout built in LoadDurations, a StackPanel holding the duration and
        // price text blocks; other children are skipped.
        if (pill.Child is StackPanel sp)
        {
            foreach (var child in sp.Children)
            {
                if (child is TextBlock tb && tb.Foreground is SolidColorBrush brush)
                {
                    var newBrush = new SolidColorBrush(brush.Color);
                    tb.Foreground = newBrush;
                    newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                }
            }
        }
    }

    public delegate void ChangedSelectedIndex(CProductPrice period);
    public event ChangedSelectedIndex? SelectedIndex;

    public void SetTimeValue(double x)
    {
        if (Prices.Count == 0) return;
        double width = this.p.ActualWidth;
        // Before layout ActualWidth is 0, and the call is ignored.
        if (width <= 0) return;
        // Maps x to the nearest pill: with width 400 and 5 prices each step is 100, so x 260
        // rounds 2.6 to index 3. With one price the divisor is zero, the step is infinite, and any
        // finite x gives index 0.
        double pillWidth = width / (Prices.Count - 1);
        int index = (int)Math.Round(x / pillWidth);
        // Positions outside the width clamp to the first or last pill.
        index = Math.Max(0, Math.Min(index, Prices.Count - 1));
        SelectPill(index);
    }

    public void SetCursor()
    {
    }

    public void ChangeThickness(UIElement element, Thickness thickness, double time = 200)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(time));
        var ease = new PowerEase { EasingMode = EasingMode.EaseOut };

        var animation = new ThicknessAnimation(thickness, duration)
        {
            EasingFunction = ease
        };

        // Animates Margin, not border thickness, from its current value to the given one.
        element.BeginAnimation(MarginProperty, animation);
    }

    private static string FormatDuration(CProductPrice price, Dictionary.ELang language)
    {
        // The duration is cast to int for DescribeDays and printed before the unit text it
        // returns.
        long value = price.Duration;
        string unit = Cls.Any.Functions.DescribeDays((int)value, language);
        return $"{value} {unit}";
    }
}
