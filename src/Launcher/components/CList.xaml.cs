using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Launcher.components
{
    /// <summary>
    /// A vertical single-choice list in the checkout's look. Loading selects the first item; a
    /// click selects the clicked one. Rows look like the checkout's period pills.
    /// </summary>
    public partial class CList : UserControl
    {
        public class CListItem(int id, string text)
        {
            public int Id { get; } = id;
            public string Text { get; } = text;
        }

        public CListItem? SelectedItem { get; private set; }

        public CList()
        {
            InitializeComponent();
        }

        public void LoadItems(List<CListItem> items)
        {
            items_panel.Children.Clear();
            foreach (var item in items)
            {
                var row = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    Tag = item,
                    Child = new TextBlock { Text = item.Text, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis }
                };
                // The lambda captures this iteration's item (foreach gives a fresh variable each
                // pass).
                row.MouseLeftButtonDown += (_, _) => Select(item);
                items_panel.Children.Add(row);
            }

            // An empty list leaves SelectedItem null with no row marked.
            Select(items.Count > 0 ? items[0] : null);
        }

        private void Select(CListItem? item)
        {
            SelectedItem = item;
            // The cast assumes every child is a Border. Anything else in items_panel throws
            // InvalidCastException.
            foreach (Border row in items_panel.Children)
            {
                // This is a reference comparison, so only the exact item object matches. A null
                // item marks no row.
                var isSel = row.Tag == item;
                row.Background = isSel ? CachedBrushes.DarkBg : Brushes.Transparent;
                row.BorderBrush = isSel ? CachedBrushes.OrangeA4D : CachedBrushes.WhiteA0F;
                // The thick left edge marks the selected row.
                row.BorderThickness = isSel ? new Thickness(3, 1, 1, 1) : new Thickness(1);
                ((TextBlock)row.Child).Foreground = isSel ? CachedBrushes.Orange : CachedBrushes.TextGray;
            }
        }
    }
}
