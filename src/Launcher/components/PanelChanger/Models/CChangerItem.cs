/*
 * Pairs an enum value that names a panel with the UI element shown for it; both can be replaced
 * after construction.
 */
using System;
using System.Windows;

namespace Launcher.components.PanelChanger.Models
{
    public class CChangerItem<T> where T : Enum
    {
        public T Panel { get; set; }
        public UIElement Element { get; set; }

        public CChangerItem(T panelName, UIElement element)
        {
            Panel = panelName;
            Element = element;
        }
    }
}
