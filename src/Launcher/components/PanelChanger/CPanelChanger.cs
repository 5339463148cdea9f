using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cls;
using Cls.Any;
using Cls.Errors;
using Cls.Exceptions;
using Launcher.components.PanelChanger.Errors;
using Launcher.components.PanelChanger.Models;

namespace Launcher.components.PanelChanger
{
    /// <summary>
    /// Shows or hides one element. useAnimation asks for a fade; with pending, the returned task
    /// ends only when the change is finished.
    /// </summary>
    public delegate Task PanelVisibilityHandler(UIElement element, bool useAnimation, bool pending);

    /// <summary>
    /// Keeps exactly one of several panels of a host visible. Showing and hiding is left to the
    /// ShowElement and HideElement handlers, so each owner animates in its own way.
    /// </summary>
    public class CPanelChanger<T> where T : Enum
    {
        private readonly LogBox Pref = new("Panel Changer");
        private readonly Panel _host;
        private readonly List<CChangerItem<T>> _items;
        private readonly CChangerItem<T>? _startItem;
        private CChangerItem<T>? _current;

        public event PanelVisibilityHandler? ShowElement;
        public event PanelVisibilityHandler? HideElement;

        /// <param name="startItem">The panel shown by Init; null means the first item.</param>
        public CPanelChanger(Panel host, List<CChangerItem<T>> items, CChangerItem<T>? startItem)
        {
            _host = host;
            _items = items;
            _startItem = startItem;
        }

        /// <summary>
        /// Checks the items (each element a child of the host, each panel once) and leaves only
        /// the start panel shown, without animation.
        /// </summary>
        public async Task<UResponse> Init()
        {
            LogBox _proc = Pref.CloneAs(Functions.GetMethodName());
            try
            {
                var start = _startItem ?? _items.FirstOrDefault();
                if (start == null || !_items.Contains(start))
                    throw new UExcept(EInit.DefaultPanelNotFounded, "Стартовая панель не найдена среди панелей");

                var stranger = _items.FirstOrDefault(x => !_host.Children.Contains(x.Element));
                if (stranger != null)
                    throw new ArgumentException($"Элемент панели {stranger.Panel} не лежит в контейнере");
                var twice = _items.GroupBy(x => x.Panel).FirstOrDefault(g => g.Count() > 1);
                if (twice != null)
                    throw new ArgumentException($"Панель {twice.Key} задана несколько раз");

                _current = start;
                foreach (var item in _items)
                    await Raise(item == start ? ShowElement : HideElement, item.Element, false, false);

                return new UResponse { IsSuccess = true };
            }
            catch (UExcept ex)
            {
                Functions.Error(ex, ex.Error, "Не удалось запустить", _proc);
                return new UResponse(ex.Error);
            }
            catch (Exception ex)
            {
                UError error = new(EInit.Exception, "Исключение: " + ex.Message);
                Functions.Error(ex, error, "Не удалось запустить: исключение", _proc);
                return new UResponse(error);
            }
        }

        /// <summary>
        /// Fades the current panel out, then the chosen one in. If another ChangePanel starts
        /// during the fade-out, the later call wins and this one shows nothing. An unknown panel is
        /// only logged.
        /// </summary>
        public async Task ChangePanel(T panel)
        {
            LogBox _proc = Pref.CloneAs(Functions.GetMethodName());
            try
            {
                var next = _items.FirstOrDefault(x => x.Panel.Equals(panel))
                    ?? throw new UExcept(EChangePanel.PanelNotFounded, $"Панель {panel} не найдена");
                if (next == _current)
                    return;

                var previous = _current;
                _current = next;
                if (previous != null)
                    await Raise(HideElement, previous.Element, true, true);
                if (_current == next)
                    await Raise(ShowElement, next.Element, true, false);
            }
            catch (UExcept ex)
            {
                Functions.Error(ex, ex.Error, "Не удалось сменить панель", _proc);
            }
            catch (Exception ex)
            {
                UError error = new(EChangePanel.Exception, "Исключение: " + ex.Message);
                Functions.Error(ex, error, "Не удалось сменить панель: исключение", _proc);
            }
        }

        private static async Task Raise(PanelVisibilityHandler? handlers, UIElement element, bool useAnimation, bool pending)
        {
            if (handlers == null)
                return;
            foreach (PanelVisibilityHandler handler in handlers.GetInvocationList())
                await handler(element, useAnimation, pending);
        }
    }
}
