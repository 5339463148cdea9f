using Cls;
using Cls.Enums;
using MdXaml;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.RightsManagement;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using static Launcher.Main;

namespace Launcher
{
    public partial class Main : Window
    {
        // Строка результата системной проверки: точка-индикатор, описание и бейдж со значением.
        private System.Windows.Controls.Border SysCheckRow(Cls.SysInfo.SysItem item)
        {
            // The columns are Auto, Star, Auto. The dot and the badge keep their natural width,
            // and the middle text wraps in the remaining space, which keeps the badge at the right
            // edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Every row uses SysCheckBadColor for the dot, whatever the item.
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(SysCheckBadColor),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = SysCheckBadColor, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.8 },
            };
            grid.Children.Add(dot);

            var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var label = SysCheckText(LocalizeSysText(item.Label, item.LabelArgs), 14, System.Windows.Media.Color.FromRgb(238, 238, 238), new Thickness(0));
            label.FontWeight = FontWeights.SemiBold;
            middle.Children.Add(label);
            // Extra is optional: null, empty or whitespace leaves only the label line. Extra is
            // localized without arguments.
            if (!string.IsNullOrWhiteSpace(item.Extra))
            {
                middle.Children.Add(SysCheckText(LocalizeSysText(item.Extra, null), 11, System.Windows.Media.Color.FromRgb(122, 122, 122),
                                                 new Thickness(0, 2, 0, 0)));
            }
            Grid.SetColumn(middle, 1);
            grid.Children.Add(middle);

            var value = SysCheckText(LocalizeSysText(item.Value, item.ValueArgs), 12.5,
                                     System.Windows.Media.Color.FromRgb(255, 179, 192),
                                     new Thickness(0));
            value.FontWeight = FontWeights.SemiBold;
            var badge = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(56, 255, 59, 92)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(89, 255, 59, 92)),
                BorderThickness = new Thickness(1),
                Child = value,
            };
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            return new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(10, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid,
            };
        }

        private static System.Windows.Controls.TextBlock SysCheckText(string text, double size, System.Windows.Media.Color color, Thickness margin)
        {
            // LineHeight is 1.45 × size, e.g. 14 gives 20.3. FindResource throws if "AppFont" is
            // not found in the resources.
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = new SolidColorBrush(color),
                Margin = margin,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = size * 1.45,
                FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.FindResource("AppFont"),
            };
        }

        private void CopySysInfoReport()
        {
            var report = _sysInfoReport;
            // With no report yet, nothing happens and no toast is shown.
            if (report == null) return;
            try
            {
                // Отчёт собирается на языке интерфейса.
                string text = Cls.SysInfo.SysReport.Build(report, User?.Username,
                    key => Dictionary.GetValue(key, Language), ToDocLang(Language));
                // Clipboard.SetText throws while another process holds the clipboard open. The
                // exception filter swallows the first two failures with an 80 ms pause each. The
                // third failure falls through to the outer catch, which logs it and shows the
                // error toast. The pauses block the calling thread, up to 160 ms in total.
                const int retries = 3;
                for (int attempt = 0; attempt < retries; attempt++)
                {
                    try
                    {
                        System.Windows.Clipboard.SetText(text);
                        ShowToast(Dictionary.GetValue("Отчёт скопирован — вставьте его в сообщение в поддержку", Language),
                                  ToastType.Success, 4000);
                        return;
                    }
                    catch when (attempt < retries - 1)
                    {
                        System.Threading.Thread.Sleep(80);
                    }
                }
            }
            catch (Exception ex)
            {
                Cls.Log.Add("[SysInfo] CopySysInfoReport: " + ex.Message, Cls.Enums.ELogType.Error);
                ShowToast(Dictionary.GetValue("Не удалось скопировать отчёт", Language), ToastType.Error, 4000);
            }
        }

        // Кнопкой из предупреждения открываем ту настройку Windows, что указана в исправлении.
        private void OpenWindowsSetting(Cls.SysInfo.SysFix fix)
        {
            try
            {
                // %VAR% parts of the target are expanded before the shell resolves it.
                string target = Environment.ExpandEnvironmentVariables(fix.Target);
                Cls.Log.Add("[SysInfo] открываем настройку: " + target, Cls.Enums.ELogType.Message);
                // UseShellExecute must be true for the shell to open URIs and documents; on .NET 8
                // its default is false.
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Cls.Log.Add($"[SysInfo] OpenWindowsSetting({fix.Target}): " + ex.Message, Cls.Enums.ELogType.Error);
                ShowToast(Dictionary.GetValue("Не удалось открыть настройку — откройте её вручную по инструкции", Language),
                          ToastType.Error, 5000);
            }
        }

        // Язык интерфейса лаунчера → язык отчёта (SysInfo).
        private static Cls.SysInfo.SysDocs.EDocLang ToDocLang(Dictionary.ELang language)
            => language switch
            {
                Dictionary.ELang.En => Cls.SysInfo.SysDocs.EDocLang.En,
                Dictionary.ELang.Zh => Cls.SysInfo.SysDocs.EDocLang.Zh,
                _ => Cls.SysInfo.SysDocs.EDocLang.Ru,
            };

        // Файл кладём на рабочий стол: пользователь видит файл сразу, без поиска по папкам, и с
        // него удобно прикрепить отчёт к письму. Если стола нет — в %TEMP%.
        // Имя — check_<время>.txt: вложение работает как «снимок» состояния на момент проверки.
        private void SaveSysInfoReport()
        {
            var report = _sysInfoReport;
            if (report == null) return;
            try
            {
                string text = Cls.SysInfo.SysReport.Build(report, User?.Username,
                    key => Dictionary.GetValue(key, Language), ToDocLang(Language));
                string fileName = $"check_{DateTimeOffset.Now.ToUnixTimeSeconds()}.txt";
                string path = System.IO.Path.Combine(ReportDirectory(), fileName);
                // UTF8Encoding(true) writes a BOM, so editors recognise non-Latin report text as
                // UTF-8.
                File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
                Cls.Log.Add("[SysInfo] отчёт сохранён: " + path, Cls.Enums.ELogType.Message);
                RevealInExplorer(path);
                // Only the file name goes into the toast. The full path is in the log and is
                // selected in Explorer.
                ShowToast(string.Format(Dictionary.GetValue("Отчёт сохранён: {0}", Language), fileName),
                          ToastType.Success, 5000);
            }
            catch (Exception ex)
            {
                Cls.Log.Add($"[SysInfo] SaveSysInfoReport: {ex}", Cls.Enums.ELogType.Error);
                ShowToast(Dictionary.GetValue("Не удалось сохранить отчёт", Language), ToastType.Error, 4000);
            }
        }

        // Рабочий стол только если он реально существует.
        private static string ReportDirectory()
        {
            try
            {
                // GetFolderPath can return an empty string when the folder is unavailable. Both
                // that case and a missing directory fall back to the temp path.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop)) return desktop;
            }
            catch { }
            return System.IO.Path.GetTempPath();
        }

        // /select выделяет отчёт в открывшемся Проводнике.
        private static void RevealInExplorer(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // Проводник может не запуститься в урезанной системе — отчёт уже на диске, это не авария.
                Cls.Log.Add("[SysInfo] RevealInExplorer: " + ex.Message, Cls.Enums.ELogType.Warning);
            }
        }

        // Инструкция открывается в браузере.
        private void OpenDocPage(string url)
        {
            try
            {
                Cls.Log.Add("[SysInfo] открываем инструкцию: " + url, Cls.Enums.ELogType.Message);
                // UseShellExecute = true makes the shell hand the URL to the default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Cls.Log.Add("[SysInfo] OpenDocPage: " + ex.Message, Cls.Enums.ELogType.Error);
                ShowToast(Dictionary.GetValue("Не удалось открыть инструкцию", Language), ToastType.Error, 4000);
            }
        }
        public async void Message(string error, int delay = 2500)
        {
            await Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // Only an Opacity of exactly 0 passes. While a toast is visible or fading, the
                // text is dropped rather than queued.
                if (notifation.Opacity == 0)
                {
                    // Обычные сообщения без точки — точка только для ошибок
                    notifationDot.Visibility = Visibility.Collapsed;
                    notifationtext.Text = error;

                    Panel.SetZIndex(this.notifation, 9999);
                    DoubleAnimation anim_ = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(200)))
                    {
                        EasingFunction = new PowerEase()
                    };
                    notifation.BeginAnimation(OpacityProperty, anim_);

                    await Task.Delay(delay);

                    anim_ = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(200)))
                    {
                        EasingFunction = new PowerEase()
                    };

                    notifation.BeginAnimation(OpacityProperty, anim_);

                    await Task.Delay(200);
                    Panel.SetZIndex(this.notifation, -1);
                }
            }));
        }

        public async void ShowToast(string message, ToastType type = ToastType.Success, int delay = 3000)
        {
            // Awaiting BeginInvoke completes once the lambda returns its Task at its first await,
            // so callers never wait for the toast to finish.
            await Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // Если тост уже показан — ошибка прерывает, остальное в очередь
                if (notifation.Opacity > 0)
                {
                    // A toast counts as shown while Opacity > 0, which includes its fade-in and
                    // fade-out. An error empties the queue and is shown at once over the current
                    // toast. Other types are queued, keeping only the three newest: a fourth
                    // pending toast drops the oldest.
                    if (type == ToastType.Error)
                    {
                        _toastQueue.Clear();
                        // Продолжаем и покажем ошибку
                    }
                    else
                    {
                        _toastQueue.Enqueue((message, type));
                        if (_toastQueue.Count > 3) _toastQueue.Dequeue();
                        return;
                    }
                }

                Color color = type switch
                {
                    ToastType.Success => Color.FromRgb(62, 176, 93),
                    ToastType.Info => Color.FromRgb(79, 195, 247),
                    _ => Color.FromRgb(255, 0, 70)
                };

                notifationDot.Visibility = Visibility.Visible;
                notifationDot.Fill = new SolidColorBrush(color);

                // Градиент нижней полоски по цвету типа — прозрачный края, полный цвет в центре
                var transparentColor = Color.FromArgb(0, color.R, color.G, color.B);
                notifationBottomLine.Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(transparentColor, 0),
                        new GradientStop(color, 0.5),
                        new GradientStop(transparentColor, 1)
                    },
                    new Point(0, 0.5), new Point(1, 0.5));

                notifationtext.Text = message;

                Panel.SetZIndex(this.notifation, 9999);

                // Slide-in + fade-in
                var slideIn = new DoubleAnimation(-20, 0, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
                };
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));

                // The transform is replaced on every show, so the slide always starts 20 DIP above
                // the final position.
                notifation.RenderTransform = new TranslateTransform(0, -20);
                notifation.RenderTransform.BeginAnimation(TranslateTransform.YProperty, slideIn);
                notifation.BeginAnimation(OpacityProperty, fadeIn);

                await Task.Delay(delay);

                // Slide-out + fade-out
                var slideOut = new DoubleAnimation(0, -20, TimeSpan.FromMilliseconds(200));
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));

                notifation.RenderTransform.BeginAnimation(TranslateTransform.YProperty, slideOut);
                notifation.BeginAnimation(OpacityProperty, fadeOut);

                await Task.Delay(200);
                Panel.SetZIndex(this.notifation, -1);

                // Показать следующий из очереди (если был)
                if (_toastQueue.Count > 0)
                {
                    var next = _toastQueue.Dequeue();
                    // A queued toast is shown for 3000 ms, not for the delay it was sent with. The
                    // call is not awaited, so the next toast starts independently.
                    ShowToast(next.message, next.type, 3000);
                }
            }));
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var hwnd = new WindowInteropHelper(this).Handle;
            _uiScaleHwndSource = HwndSource.FromHwnd(hwnd);
            _uiScaleHwndSource?.AddHook(UiScaleWndProc);

            // Снимем хук при закрытии.
            Closed += Main_UiScale_Closed;

            // The window handle first exists here, and ApplyInitialUiScale needs it to find the
            // window's monitor. Before this point GetMonitorWorkAreaDip would use the
            // primary-monitor fallback.
            ApplyInitialUiScale();

            // Popup-ы подключаем, когда дерево элементов уже загружено (DispatcherPriority.Loaded).
            Dispatcher.BeginInvoke(
                new Action(AttachPopupScaleHandlers),
                DispatcherPriority.Loaded);
        }

        private void Main_UiScale_Closed(object? sender, EventArgs e)
        {
            // The handler unsubscribes itself along with the popup handlers, and clears the set so
            // that it no longer references the popups.
            Closed -= Main_UiScale_Closed;
            _uiScaleHwndSource?.RemoveHook(UiScaleWndProc);
            _uiScaleHwndSource = null;
            foreach (var popup in _uiScaleTrackedPopups)
            {
                popup.Opened -= Popup_OpenedApplyScale;
            }
            _uiScaleTrackedPopups.Clear();
        }

        // WndProc: WM_DPICHANGED для смены монитора / DPI на лету
        private nint UiScaleWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // handled is left false and zero is returned, so WPF's own handling of the message
            // still runs. The re-fit is queued to run after this WndProc returns.
            if (msg == WM_DPICHANGED)
            {
                // lParam — указатель на рекомендуемый RECT в device pixels, действительный только
                // внутри WndProc: RECT копируется здесь, пересчёт выполняется через Dispatcher.
                UIS_RECT? capturedRect = lParam != IntPtr.Zero ? Marshal.PtrToStructure<UIS_RECT>(lParam) : null;
                Dispatcher.BeginInvoke(new Action(() => ReapplyOnDpiOrMonitorChange(capturedRect)));
            }
            return IntPtr.Zero;
        }

        // Рабочая область монитора с окном в DIP: размеры с запасом, левый верхний угол и полные размеры.
        // Если WinAPI недоступно — фолбэк на системный SystemParameters.WorkArea.
        private (double workWidth, double workHeight, double workLeft, double workTop, double fullWidth, double fullHeight) GetMonitorWorkAreaDip()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // MONITOR_DEFAULTTONEAREST — берём ближайший к окну монитор.
                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var mi = new UIS_MONITORINFO { cbSize = Marshal.SizeOf<UIS_MONITORINFO>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref mi))
                {
                    // TransformFromDevice берём от HwndSource — там точный DPI этого окна.
                    var hwndSource = HwndSource.FromHwnd(hwnd);
                    var transformFromDevice = hwndSource?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;

                    // The work area is in device pixels, and M11/M22 of TransformFromDevice
                    // convert it to DIP. Example: a 1920 px wide work area at 150% gives M11 =
                    // 1/1.5, so 1280 DIP, and workWidth is 1264 after the 16 DIP margin. Without
                    // an HwndSource the identity matrix leaves the pixel values unconverted.
                    var widthDip = (mi.rcWork.right - mi.rcWork.left) * transformFromDevice.M11;
                    var heightDip = (mi.rcWork.bottom - mi.rcWork.top) * transformFromDevice.M22;
                    var leftDip = mi.rcWork.left * transformFromDevice.M11;
                    var topDip = mi.rcWork.top * transformFromDevice.M22;
                    // 16 = запас на тень окна
                    var workWidth = widthDip - 16.0;
                    var workHeight = heightDip - 16.0;
                    return (workWidth, workHeight, leftDip, topDip, widthDip, heightDip);
                }
            }

            // Фолбэк: системный WorkArea (для не-Win32 хоста или WinAPI-сбоя)
            var wa = SystemParameters.WorkArea;
            return (wa.Width - 16.0, wa.Height - 16.0, wa.Left, wa.Top, wa.Width, wa.Height);
        }

        // Fit-лимит: минимум из scale'ов под оба измерения с рабочей областью текущего монитора.
        // Если рабочая область отрицательная/нулевая — возвращаем UiScaleMax (нет ограничений).
        private double ComputeFitScale()
        {
            var (workWidth, workHeight, _, _, _, _) = GetMonitorWorkAreaDip();
            if (workWidth <= 0 || workHeight <= 0) return UiScaleMax;

            // The smaller of the two ratios is taken so that both dimensions fit. Example: ratios
            // of 0.9 and 0.8 give 0.8. The 0.5 floor matches the lower clamp in ApplyUiScale, so a
            // screen that would need less than 0.5 still gets a window larger than its work area.
            var fitW = workWidth / DesignWidth;
            var fitH = workHeight / DesignHeight;
            // Не опускаемся ниже 0.5, даже если монитор вдруг крошечный — иначе UI исчезнет.
            return Math.Max(Math.Min(fitW, fitH), 0.5);
        }

        // Применение сохранённого масштаба на старте.
        // Значение вне допустимого диапазона считается «Авто». Сохранённый масштаб, не влезающий
        // в экран, ограничивается fit-лимитом только в памяти — выбор пользователя сохраняется.
        private void ApplyInitialUiScale()
        {
            var saved = global::Cls.Settings.Instance.UiScale;
            // 0 means Auto. Any non-zero value outside 0.5..UiScaleMax, negatives included, is
            // treated as Auto.
            if (saved != 0 && (saved < 0.5 || saved > UiScaleMax))
            {
                saved = 0;
            }

            var autoLimit = ComputeFitScale();
            _lastFitScale = autoLimit;

            double initialScale;
            // Auto is resolved once. The computed scale is written back to the settings, so on the
            // next start the stored value is no longer 0 and this branch is skipped.
            if (saved <= 0)
            {
                // «Авто»: fit-лимит, но не выше 100%. Результат сохраняется в настройках.
                initialScale = Math.Min(autoLimit, 1.0);
                global::Cls.Settings.Instance.UiScale = initialScale;
                SaveSettingsInBackground();
                _savedUiScale = initialScale;
                _uiScaleClampedForSession = false;
            }
            else if (saved > autoLimit + 0.001)
            {
                // The 0.001 tolerance keeps floating-point noise from treating a saved value equal
                // to the fit as too large.
                initialScale = autoLimit;
                _savedUiScale = saved;
                _uiScaleClampedForSession = true;
            }
            else
            {
                initialScale = saved;
                _savedUiScale = saved;
                _uiScaleClampedForSession = false;
            }

            // Pending starts from the saved choice, not from the possibly clamped initialScale, so
            // the slider shows what the user chose rather than what fits.
            _pendingUiScale = _savedUiScale;
            ApplyUiScale(initialScale);

            // Центрируем на мониторе, где находится окно.
            RecentreOnMonitor();

            _uiScaleInitialApply = true;
        }

        // Применение нового масштаба: фиксированный дизайн-размер × scale плюс LayoutTransform
        // ScaleTransform(scale, scale) на rootGrid.
        public void ApplyUiScale(double scale)
        {
            // Кламп на случай некорректного значения от вызывающего кода.
            scale = Math.Clamp(scale, 0.5, UiScaleMax);

            Width = DesignWidth * scale;
            Height = DesignHeight * scale;

            if (rootGrid is not null)
            {
                // At 1.0 the transform becomes Identity rather than a unit ScaleTransform, and
                // GetCurrentEffectiveScale reads that back as 1.0.
                rootGrid.LayoutTransform = Math.Abs(scale - 1.0) < 0.0001
                    ? Transform.Identity
                    : new ScaleTransform(scale, scale);
            }

            // Popups are rescaled after rootGrid because ApplyScaleToPopup reads the scale back
            // from rootGrid.LayoutTransform. Closed popups pick up the scale on their next Opened
            // event.
            foreach (var popup in _uiScaleTrackedPopups)
            {
                if (popup.IsOpen) ApplyScaleToPopup(popup);
            }

            // Ограничиваем позицию рабочей областью, иначе правый-нижний угол может уйти за край.
            ClampPositionToWorkArea();
        }

        // Центрируем окно на рабочей области монитора с окном (позиционируем по DIP, как и Width/Height).
        private void RecentreOnMonitor()
        {
            var (_, _, workLeft, workTop, fullWidth, fullHeight) = GetMonitorWorkAreaDip();
            // A zero or negative size leaves the position unchanged.
            if (fullWidth <= 0 || fullHeight <= 0) return;

            // Centring uses the full work area, not the size reduced by the 16 DIP margin.
            // Example: a work area 1280 wide at left 0 with a window 1000 wide gives Left 140.
            Left = workLeft + (fullWidth - Width) / 2.0;
            Top = workTop + (fullHeight - Height) / 2.0;
        }

        // Если после ApplyUiScale окно выходит за пределы рабочей области — корректируем Left/Top так,
        // чтобы окно было на экране. Координаты — в DIP, рабочая область текущего монитора с окном.
        private void ClampPositionToWorkArea()
        {
            var (_, _, workLeft, workTop, fullWidth, fullHeight) = GetMonitorWorkAreaDip();
            if (fullWidth <= 0 || fullHeight <= 0) return;

            // Справа/снизу корректируем, ТОЛЬКО если окно действительно за краем.
            var maxLeft = workLeft + fullWidth - Width;
            var maxTop = workTop + fullHeight - Height;
            // Right and bottom are clamped before left and top, so when the window is larger than
            // the work area the later checks win and the top-left corner stays on screen. Example:
            // with a work area 1280 wide at left 0 and a window 1400 wide, maxLeft is -120, and
            // Left is then raised to 0.
            if (Left > maxLeft) Left = maxLeft;
            if (Top > maxTop) Top = maxTop;
            if (Left < workLeft) Left = workLeft;
            if (Top < workTop) Top = workTop;
        }

        // Пере-fit при смене монитора / настройки DPI.
        // suggestedRect — RECT в device пикселях нового монитора (либо null, если не передан).
        private void ReapplyOnDpiOrMonitorChange(UIS_RECT? suggestedRect)
        {
            // Перемещаем окно на рекомендуемый Windows rect. Конвертация device → DIP через TransformFromDevice.
            if (suggestedRect is UIS_RECT suggested)
            {
                // The window is moved to the suggested rect before ComputeFitScale, so that
                // MonitorFromWindow resolves the new monitor. Only the position is taken from the
                // rect; the size comes from ApplyUiScale. A failure here leaves the position
                // unchanged.
                try
                {
                    var hwnd = new WindowInteropHelper(this).Handle;
                    var hwndSource = hwnd != IntPtr.Zero ? HwndSource.FromHwnd(hwnd) : null;
                    var transformFromDevice = hwndSource?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                    Left = suggested.left * transformFromDevice.M11;
                    Top = suggested.top * transformFromDevice.M22;
                }
                catch { /* ignore stubborn lParam — фолбэк ниже на WorkArea-проверку */ }
            }

            var fit = ComputeFitScale();
            _lastFitScale = fit;

            double effective;
            if (_savedUiScale > fit + 0.001)
            {
                effective = fit;
                _uiScaleClampedForSession = true;
            }
            else
            {
                effective = _savedUiScale;
                _uiScaleClampedForSession = false;
            }

            ApplyUiScale(effective);

            if (_uiScaleRowBound) RefreshUiScaleRow();
        }

        // Сохранение настроек в фоне: окно остаётся на месте.
        private static void SaveSettingsInBackground()
        {
            // The save runs on a thread-pool thread. Any exception is swallowed, so a failed write
            // is never reported to the user.
            Task.Run(() =>
            {
                try
                {
                    global::Cls.Settings.Instance.Save();
                }
                catch (Exception)
                {
                    // IO-сбой игнорируется — следующий Save() всё равно попытается записать.
                }
            });
        }

        // Popup-ы рендерятся вне rootGrid.LayoutTransform, поэтому масштаб применяется к их содержимому
        // отдельно. Подписка на Popup.Opened обновляет масштаб при каждом открытии.
        private void AttachPopupScaleHandlers()
        {
            if (rootGrid is null) return;
            foreach (var popup in FindVisualChildren<Popup>(rootGrid))
            {
                // HashSet.Add returns false for a popup that is already tracked, so calling this
                // again never subscribes the same handler twice.
                if (_uiScaleTrackedPopups.Add(popup))
                {
                    popup.Opened += Popup_OpenedApplyScale;
                    ApplyScaleToPopup(popup);
                }
            }
        }

        private void Popup_OpenedApplyScale(object? sender, EventArgs e)
        {
            if (sender is Popup popup) ApplyScaleToPopup(popup);
        }

        // Зеркалит rootGrid.LayoutTransform на содержимое Popup, чтобы оно масштабировалось синхронно
        // с родительским окном.
        private void ApplyScaleToPopup(Popup popup)
        {
            if (popup.Child is FrameworkElement child)
            {
                var scale = GetCurrentEffectiveScale();
                child.LayoutTransform = Math.Abs(scale - 1.0) < 0.0001
                    ? Transform.Identity
                    : new ScaleTransform(scale, scale);
            }
        }

        private double GetCurrentEffectiveScale()
        {
            if (rootGrid?.LayoutTransform is ScaleTransform st) return st.ScaleX;
            return 1.0;
        }

        // Обходит visual tree и logical tree. HashSet visited защищает от повторного обхода
        // узлов, достижимых по обоим деревьям, и от циклов.
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null) yield break;
            foreach (var item in FindVisualChildrenCore<T>(root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance)))
                yield return item;
        }

        private static IEnumerable<T> FindVisualChildrenCore<T>(DependencyObject? root, HashSet<DependencyObject> visited) where T : DependencyObject
        {
            if (root is null || !visited.Add(root)) yield break;

            // Не-визуальные узлы (например, TextElement) обходить через VisualTreeHelper нельзя.
            if (!(root is Visual) && !(root is System.Windows.Media.Media3D.Visual3D))
            {
                // A non-visual node is yielded if it matches, but none of its children are
                // searched, through either tree.
                if (root is T tSelf) yield return tSelf;
                yield break;
            }

            if (root is T tRoot) yield return tRoot;

            // (1) Visual-children.
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                foreach (var item in FindVisualChildrenCore<T>(child, visited)) yield return item;
            }

            // (2) Logical-children: часть содержимого доступна только через LogicalTreeHelper.
            foreach (var logicalChild in LogicalTreeHelper.GetChildren(root))
            {
                if (logicalChild is DependencyObject lc)
                {
                    foreach (var item in FindVisualChildrenCore<T>(lc, visited)) yield return item;
                }
            }
        }

        // ============================================================================================
        // Строка настройки масштаба окна: ползунок, пресеты, readout в процентах,
        // кнопки сохранения и отмены.
        // ============================================================================================
        internal void BindUiScaleRow()
        {
            // Binding happens once. The handlers below ignore every call made before it.
            if (_uiScaleRowBound) return;
            _uiScaleRowBound = true;

            uiscale_slider.Value = _pendingUiScale;
            RefreshUiScaleRow();
        }

        internal void OnUiScaleSliderChanged(double newValue)
        {
            if (!_uiScaleRowBound) return;
            // Pending is only a preview: nothing is applied or saved until Save is clicked.
            _pendingUiScale = Math.Clamp(newValue, 0.5, UiScaleMax);
            RefreshUiScaleRow();
        }

        internal void OnUiScalePresetClick(double preset)
        {
            if (!_uiScaleRowBound) return;
            _pendingUiScale = Math.Clamp(preset, 0.5, UiScaleMax);
            uiscale_slider.Value = _pendingUiScale;
            RefreshUiScaleRow();
        }

        internal void OnUiScaleSaveClick()
        {
            if (!_uiScaleRowBound) return;
            // The 0.001 threshold matches hasChanges in RefreshUiScaleRow, so Save does nothing
            // exactly when its button is disabled.
            var changed = Math.Abs(_pendingUiScale - _savedUiScale);
            if (changed < 0.001) return;
            // Значение пишется таким, каким выбрано: кламп по экрану делает ApplyUiScale
            // в памяти, а не перезапись сохранения.
            global::Cls.Settings.Instance.UiScale = _pendingUiScale;
            // Сейв в фоне: диск-ввод не блокирует UI.
            SaveSettingsInBackground();
            _savedUiScale = _pendingUiScale;

            var fit = ComputeFitScale();
            _lastFitScale = fit;
            // This is the same rule as in ReapplyOnDpiOrMonitorChange. Example: with saved 1.25
            // and fit 1.1, the window is shown at 1.1 and the clamp flag is set, while 1.25 stays
            // stored.
            var effective = _savedUiScale > fit + 0.001 ? fit : _savedUiScale;
            _uiScaleClampedForSession = effective < _savedUiScale - 0.001;

            ApplyUiScale(effective);
            RefreshUiScaleRow();
        }

        internal void OnUiScaleCancelClick()
        {
            if (!_uiScaleRowBound) return;
            _pendingUiScale = _savedUiScale;
            uiscale_slider.Value = _pendingUiScale;
            RefreshUiScaleRow();
        }

        // Обновляет readout, активность кнопок и подсветку пресетов.
        private void RefreshUiScaleRow()
        {
            // Math.Round по умолчанию округляет к ближайшему чётному — для отображения процентов достаточно.
            int pctPending = (int)Math.Round(_pendingUiScale * 100);
            bool hasChanges = Math.Abs(_pendingUiScale - _savedUiScale) > 0.001;

            // Example: 1.125 gives 112.5, which rounds to even 112 and shows as "112%".
            uiscale_readout.Text = pctPending.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            uiscale_readout.Foreground = hasChanges
                ? new SolidColorBrush(Color.FromRgb(0xFC, 0xA6, 0x3F))
                : new SolidColorBrush(Color.FromRgb(0x8A, 0x8D, 0x92));

            SetButtonEnabled(uiscale_btn_save, hasChanges);
            SetButtonEnabled(uiscale_btn_cancel, hasChanges);

            HighlightPresets(pctPending);

            UpdateClampHint();
        }

        private void SetButtonEnabled(Border? b, bool enabled)
        {
            if (b is null) return;
            b.IsEnabled = enabled;
            // A Border has no disabled look of its own, so Opacity 0.4 marks it as disabled.
            b.Opacity = enabled ? 1.0 : 0.4;
        }

        // Подсветка ступеней-пресетов с учётом выбранного значения и текущего fit-лимита.
        private void HighlightPresets(int pct)
        {
            // The fit is rounded to whole percent, e.g. 0.834 gives 83, so it can be compared with
            // the integer preset steps.
            int fitEff = (int)Math.Round(_lastFitScale * 100);

            PaintPreset(uiscale_preset_50, 50, pct, fitEff);
            PaintPreset(uiscale_preset_75, 75, pct, fitEff);
            PaintPreset(uiscale_preset_90, 90, pct, fitEff);
            PaintPreset(uiscale_preset_100, 100, pct, fitEff);
            PaintPreset(uiscale_preset_110, 110, pct, fitEff);
            PaintPreset(uiscale_preset_125, 125, pct, fitEff);
        }
    }
}
