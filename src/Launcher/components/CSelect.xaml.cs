/*
 * Renders a dropdown picker: a header border shows the selected string and a popup lists one
 * clickable border per item. The string list, the option borders and the option text blocks are
 * parallel lists that share an index. RebuildOptions rebuilds them together, and
 * UpdateSelectedVisual repaints the header and option colors from index_. Opening the popup hooks
 * a window-wide preview mouse handler that closes it on outside presses, and DropdownPopup_Closed
 * unhooks it and turns the arrow back. Selection changes go through ChangeIndex, whether a caller
 * sets it or an option is clicked.
 */
namespace Launcher.components;

using System;
using System.Collections.Generic;
using System.Linq;
using Cls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

public partial class CSelect : UserControl
{
    public delegate void SelectEvent(int index);


    private double _corner_radius = 10.0;
    /// <summary>
    /// Option labels; option_borders_ and option_texts_ hold the visuals for the same positions and
    /// only match this list right after RebuildOptions.
    /// </summary>
    private List<string> items_ = new();
    private List<Border> option_borders_ = new();
    private List<TextBlock> option_texts_ = new();

    public CSelect()
    {
        InitializeComponent();
        // At construction the item list is empty, so this only clears the panel and
        // UpdateSelectedVisual returns without touching the header text.
        RebuildOptions();
        UpdateSelectedVisual();
    }

    public event SelectEvent? ChangeIndexEvent;
    private int index_ = 0;

    public double CornerRadius
    {
        get => _corner_radius;
        set
        {
            _corner_radius = value;
            // Only the header border takes this radius; option borders keep their fixed radius of
            // 7.
            select_border.CornerRadius = new CornerRadius(value);
        }
    }

    public string Item1
    {
        get => items_.Count > 0 ? items_[0] : "";
        set => SetItemAt(0, value);
    }

    public string Item2
    {
        get => items_.Count > 1 ? items_[1] : "";
        set => SetItemAt(1, value);
    }

    public string Item3
    {
        get => items_.Count > 2 ? items_[2] : "";
        set => SetItemAt(2, value);
    }

    public void SetItems(List<string> items)
    {
        // Copies the list, so later edits to the caller's list are not shown; index_ is kept, and
        // UpdateSelectedVisual clamps it against the new count.
        items_ = new List<string>(items);
        RebuildOptions();
        UpdateSelectedVisual();
    }

    /// <summary>
    /// Pads with empty strings up to idx, so setting Item3 on an empty list gives two blank entries
    /// followed by value, and three options.
    /// </summary>
    private void SetItemAt(int idx, string value)
    {
        while (items_.Count <= idx) items_.Add("");
        items_[idx] = value;
        RebuildOptions();
        UpdateSelectedVisual();
    }

    private void RebuildOptions()
    {
        // Returns with the lists untouched while the panel is not available.
        if (options_panel == null) return;
        options_panel.Children.Clear();
        option_borders_.Clear();
        option_texts_.Clear();

        for (int i = 0; i < items_.Count; i++)
        {
            var text_block = new TextBlock
            {
                Text = items_[i],
                Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
                FontFamily = (FontFamily)FindResource("AppFont"),
                FontSize = 13
            };

            // Tag holds the item position; the leave and click handlers read it back to know which
            // option they belong to.
            var border = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 8, 10, 8),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = text_block,
                Tag = i
            };

            // animación hover
            border.MouseEnter += Option_MouseEnter;
            border.MouseLeave += Option_MouseLeave;
            border.PreviewMouseLeftButtonDown += Option_Click;

            option_borders_.Add(border);
            option_texts_.Add(text_block);
            options_panel.Children.Add(border);
        }
    }

    public int ChangeIndex
    {
        get => index_;
        // Stores any value without a range check; the header clamps it for display, but the getter
        // and the event carry the raw value.
        set
        {
            // actualizamos siempre, para repintar si se cambió desde fuera
            if (index_ != value)
            {
                index_ = value;
                UpdateSelectedVisual();
                // Raised after repainting, so handlers see the header already showing the new
                // item.
                ChangeIndexEvent?.Invoke(index_);
            }
            else
            {
                UpdateSelectedVisual(); // forzar repintado incluso si el índice es igual
            }
        }
    }


    private void window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    // hover del select principal
    private void SelectBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        var targetBrush = new SolidColorBrush(Color.FromArgb(51, 252, 166, 63)); // hover naranja suave
        AnimateBorderBrush(select_border, targetBrush, 150);
    }

    private void SelectBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        var targetBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
        AnimateBorderBrush(select_border, targetBrush, 150);
    }

    private void SelectBorder_Click(object sender, MouseButtonEventArgs e)
    {
        // While open, a press on the header passes the window preview check because the pointer is
        // over select_border, so it lands here and toggles the list closed.
        if (dropdown_popup.IsOpen)
            CloseDropdown();
        else
            OpenDropdown();
        e.Handled = true;
    }

    private void OpenDropdown()
    {
        dropdown_popup.IsOpen = true;
        AnimateArrow(true);
        var window = Window.GetWindow(this);
        if (window != null)
        {
            // Added on each open and removed in DropdownPopup_Closed; with no host window, outside
            // presses are not watched.
            window.PreviewMouseDown += OnWindowPreviewMouseDown;
        }
    }

    private void CloseDropdown()
    {
        // Only flips IsOpen; the arrow reset and handler removal are left to DropdownPopup_Closed.
        dropdown_popup.IsOpen = false;
    }

    private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!dropdown_popup.IsOpen) return;
        // Presses on the header or inside the popup content are left to their own handlers; any
        // other press in the window closes the list.
        if (IsMouseOverElement(select_border, e)) return;
        if (dropdown_popup.Child != null && IsMouseOverElement(dropdown_popup.Child, e)) return;
        CloseDropdown();
    }

    private bool IsMouseOverElement(UIElement element, MouseButtonEventArgs e)
    {
        if (element == null || !element.IsVisible) return false;
        // GetPosition maps the pointer into the element's own coordinates, so a bounds check
        // against its render size decides the hit; hidden elements never count.
        var pos = e.GetPosition(element);
        var rect = new Rect(0, 0, element.RenderSize.Width, element.RenderSize.Height);
        return rect.Contains(pos);
    }

    private void DropdownPopup_Closed(object sender, EventArgs e)
    {
        AnimateArrow(false);
        var window = Window.GetWindow(this);
        if (window != null)
        {
            window.PreviewMouseDown -= OnWindowPreviewMouseDown;
        }
    }

    private void Option_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border border)
        {
            var hoverBrush = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
            border.Background = hoverBrush;
        }
    }

    private void Option_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border border && border.Tag is int idx)
        {
            // Restores the selected tint rather than clearing it, so leaving the current option
            // does not wipe its highlight.
            if (idx == index_)
                border.Background = new SolidColorBrush(Color.FromArgb(15, 252, 166, 63));
            else
                border.Background = Brushes.Transparent;
        }
    }

    private void Option_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is int idx)
        {
            // Goes through the ChangeIndex setter so the repaint and event happen as for an
            // outside change.
            ChangeIndex = idx;
            CloseDropdown();
            e.Handled = true;
        }
    }

    private void UpdateSelectedVisual()
    {
        if (selected_text == null) return;
        // With no items the header keeps its previous text, for example after SetItems with an
        // empty list.
        if (items_.Count == 0) return;

        // Clamps for display only: index_ 5 with 3 items shows item 2, and -1 shows item 0.
        int idx = Math.Max(0, Math.Min(index_, items_.Count - 1));
        selected_text.Text = items_[idx];

        // actualizar colores
        var orange = new SolidColorBrush(Color.FromRgb(252, 166, 63));
        var normalText = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd));
        var selectedBg = new SolidColorBrush(Color.FromArgb(15, 252, 166, 63));

        for (int i = 0; i < option_borders_.Count; i++)
        {
            if (i == idx)
            {
                option_texts_[i].Foreground = orange;
                option_borders_[i].Background = selectedBg;
            }
            else
            {
                option_texts_[i].Foreground = normalText;
                option_borders_[i].Background = Brushes.Transparent;
            }
        }
    }

    // animación de la flecha
    private void AnimateArrow(bool open)
    {
        // The animation starts from the current angle, so reopening during a close turns back
        // toward 180 from wherever the arrow is.
        double target = open ? 180 : 0;
        var animation = new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(200)))
        {
            EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
        };
        arrow_rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    // animación colores del borde
    private void AnimateBorderBrush(Border border, SolidColorBrush targetBrush, int durationMs)
    {
        // Aseguramos que el borde tenga un brush mutable
        var currentBrush = border.BorderBrush as SolidColorBrush;
        // A frozen brush cannot be animated, so its color is copied into a new brush first; a
        // non-solid or missing brush is replaced by a transparent one to start from.
        if (currentBrush == null || currentBrush.IsFrozen)
        {
            currentBrush = currentBrush != null ? new SolidColorBrush(currentBrush.Color) : new SolidColorBrush(Colors.Transparent);
            border.BorderBrush = currentBrush;
        }

        var colorAnim = new ColorAnimation(targetBrush.Color, new Duration(TimeSpan.FromMilliseconds(durationMs)))
        {
            EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
        };

        currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
    }
}
