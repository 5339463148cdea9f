/*
 * Partial Main window logic for animated show/hide of panels, the loading overlay, social-link and
 * critical-error handlers, and detection of a running packet-altering bypass tool that can break
 * downloads. Detection is done through ZapretFix.Detect on a thread-pool thread, and the result is
 * stored in the shared _zapretState field, which drives the settings button's visibility and the
 * folder opened by the "do it myself" button. Three entry points feed this flow: LaunchZapretCheck
 * at startup, RefreshZapretSettingsRow when settings open, and OnZapretSettingsButtonClick from
 * the settings button. Both LaunchZapretCheck and OnZapretSettingsButtonClick end in
 * ShowZapretStateModal, which picks a message and buttons for the detected state and hands them to
 * ShowZapretModal for display on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using Cls;
using Cls.Enums;
using Launcher.components;

namespace Launcher
{
    public partial class Main
    {
        /// <summary>
        /// Fades the whole window out before minimizing; any exception is swallowed so a failed
        /// animation never stops the click.
        /// </summary>
        private async void hide_application_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(200));
                var ease = new PowerEase { EasingMode = EasingMode.EaseInOut };
                var animation = new DoubleAnimation(0, duration) { EasingFunction = ease };

                BeginAnimation(OpacityProperty, animation);
                // Waits 300 ms, longer than the 200 ms fade, so the window is fully transparent
                // before it minimizes.
                await Task.Delay(300);
                WindowState = WindowState.Minimized;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// HideElement is async void and cannot be awaited, so this waits the same 200 ms the fade
        /// lasts; the z-index change inside HideElement may still land just after this returns.
        /// </summary>
        public async Task HideElementAsync(UIElement element)
        {
            HideElement(element);
            await Task.Delay(200);
        }

        /// <summary>
        /// Fades the element to opacity 0 over 200 ms, then drops its z-index to -1 so the
        /// invisible element no longer sits above others and catches clicks. Each UI touch goes
        /// through the Dispatcher, so it can be called from a non-UI thread.
        /// </summary>
        public async void HideElement(UIElement element)
        {
            var duration = new Duration(TimeSpan.FromMilliseconds(200));
            var ease = new PowerEase { EasingMode = EasingMode.EaseInOut };
            var animation = new DoubleAnimation(0, duration) { EasingFunction = ease };

            await Dispatcher.BeginInvoke(new Action(() => element.BeginAnimation(UIElement.OpacityProperty, animation)));
            await Task.Delay(duration.TimeSpan);
            await Dispatcher.BeginInvoke(new Action(() => Panel.SetZIndex(element, -1)));
        }

        public async Task ShowElementAsync(UIElement element, int zindex = 9)
        {
            ShowElement(element, zindex);
            await Task.Delay(200);
        }

        /// <summary>
        /// Visibility and z-index are set before the fade starts so the element is already on top
        /// while its opacity rises to 1; the default z-index is 9.
        /// </summary>
        public void ShowElement(UIElement element, int zindex = 9)
        {
            element.Visibility = Visibility.Visible;
            Panel.SetZIndex(element, zindex);

            var duration = new Duration(TimeSpan.FromMilliseconds(200));
            var ease = new PowerEase { EasingMode = EasingMode.EaseInOut };
            var animation = new DoubleAnimation(1, duration) { EasingFunction = ease };

            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// The loader uses z-index 999 to sit above every panel that ShowElement raises with its
        /// default of 9; opacity is reset to 1 directly in case an earlier fade left it at 0.
        /// </summary>
        private void ShowLoader()
        {
            loader.Visibility = Visibility.Visible;
            Panel.SetZIndex(loader, 999);
            loader.Opacity = 1;
            honeycomb_loader.StartAnimation();
        }

        private void HideLoader()
        {
            honeycomb_loader.StopAnimation();
            loader.Visibility = Visibility.Hidden;
            Panel.SetZIndex(loader, -1);
        }

        private string GetDictionaryValue_GetDictionaryValue(string key)
        {
            return Dictionary.GetValue(key, Language);
        }

        /// <summary>
        /// First tries the app's own URI scheme; if Process.Start throws, for example because no
        /// handler is registered, the web invite is opened in the default browser instead.
        /// </summary>
        private void social_discord_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("discord://discordapp.com/invite/example-community") { UseShellExecute = true });
            }
            catch (Exception)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/example-community",
                    UseShellExecute = true
                });
            }
        }

        private void social_website_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-home.example/",
                UseShellExecute = true
            });
        }

        private void social_tg_channel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://t.me/example_channel",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// The ESB_* and discord_link handlers reuse the social handlers so every button opens the
        /// same targets.
        /// </summary>
        private void ESB_Discord_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            social_discord_PreviewMouseLeftButtonDown(sender, e);

        private void ESB_TelegramGroup_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            social_tg_channel_PreviewMouseLeftButtonDown(sender, e);

        private void discord_link_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            social_discord_PreviewMouseLeftButtonDown(sender, e);

        private void criticalerrorpanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Re-runs data loading from the critical error panel, with the loader covering the screen
        /// during LoadDatas.
        /// </summary>
        private async void retry_criticalerrorpanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When the sender is a Border, the retry only proceeds if the pointer is actually over
            // it.
            if (sender is Border border && !border.IsMouseOver)
                return;

            try
            {
                criticalerrorpanel.Visibility = Visibility.Collapsed;
                await HideElementAsync(criticalerrorpanel);
                ShowLoader();

                var success = await LoadDatas();

                HideLoader();

                // A false result from LoadDatas and a thrown exception both lead back to the
                // visible error panel, so the user can retry again.
                if (!success)
                {
                    criticalerrorpanel.Visibility = Visibility.Visible;
                    ShowElement(criticalerrorpanel);
                }
            }
            catch (Exception)
            {
                HideLoader();
                criticalerrorpanel.Visibility = Visibility.Visible;
                ShowElement(criticalerrorpanel);
            }
        }

        private void close_criticalerrorpanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void CMediaList_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void product_srcollviewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// Turns each entry of ZapretFix.Domains into a Markdown-style bullet with the domain in
        /// backticks, joined by CRLF; for domains a.example and b.example the list becomes "-
        /// `a.example`\r\n- `b.example`". An empty Domains gives an empty list between the
        /// surrounding blank lines.
        /// </summary>
        private static string BuildZapretManualInstruction()
        {
            var domains = string.Join("\r\n", ZapretFix.Domains.Select(domain => "- `" + domain + "`"));
            return
                "**Как сделать вручную:**\r\n\r\n" +
                "1. Откройте папку, куда установлен Zapret, и зайдите в `lists`\r\n" +
                "2. Откройте `list-exclude-user.txt` любым блокнотом\r\n" +
                "3. Добавьте в конец файла адреса из списка ниже и сохраните файл\r\n\r\n" +
                domains + "\r\n\r\n" +
                "Перезапускать Zapret не нужно.";
        }

        /// <summary>
        /// The NeedFix and FilesNotFound texts both end with the manual instruction; the Unfixable
        /// and AlreadyFixed texts do not, since they offer no exclusion steps.
        /// </summary>
        private static string BuildZapretNeedFixMessage()
        {
            return
                "У вас запущен **Zapret** — обход блокировок для Discord и YouTube. Он подменяет сетевые пакеты, " +
                "и из-за этого может не работать скачивание и обновление нашего софта.\r\n\r\n" +
                "Лечится добавлением наших адресов в исключения Zapret. На обход Discord и YouTube это никак " +
                "не влияет, перезапускать Zapret не нужно.\r\n\r\n" +
                BuildZapretManualInstruction();
        }

        private static string BuildZapretUnfixableMessage()
        {
            return
                "У вас запущен **Zapret**, и выбранная стратегия применяет обход ко всему трафику без " +
                "исключений (такое поведение у `general (ALT5).bat`). Из-за этого может не работать " +
                "скачивание и обновление нашего софта.\r\n\r\n" +
                "Добавление адресов в исключения здесь не поможет: обход применяется ещё до того, как " +
                "становится известно имя сайта.\r\n\r\n" +
                "Чтобы скачивание заработало, переключитесь на другую стратегию Zapret — например " +
                "`general.bat` или `general (ALT).bat`.";
        }

        private static string BuildZapretAlreadyFixedMessage()
        {
            return
                "У вас запущен **Zapret**, и наши адреса уже добавлены в его исключения — скачиванию и " +
                "обновлению нашего софта он не мешает.\r\n\r\n" +
                "Если проблемы со скачиванием остались, дело не в Zapret — напишите в поддержку.";
        }

        private static string BuildZapretFilesNotFoundMessage()
        {
            return
                "У вас запущен **Zapret** — обход блокировок для Discord и YouTube. Он подменяет сетевые пакеты, " +
                "и из-за этого может не работать скачивание и обновление нашего софта.\r\n\r\n" +
                "Найти файлы исключений Zapret автоматически не получилось, поэтому добавьте адреса вручную.\r\n\r\n" +
                BuildZapretManualInstruction();
        }

        /// <summary>
        /// Startup check; it runs only for the Russian interface, so other languages never see the
        /// modal or the settings button.
        /// </summary>
        public async Task LaunchZapretCheck()
        {
            try
            {
                Log.Add($"[Zapret] стартовая проверка: язык интерфейса {Language}", ELogType.Message);

                if (Language != Dictionary.ELang.Ru)
                {
                    Log.Add("[Zapret] интерфейс не русский — проверку пропускаем", ELogType.Message);
                    return;
                }

                // Detection runs on the thread pool so the UI stays responsive.
                var state = await Task.Run(() => ZapretFix.Detect());

                // The state is stored before the running check, so the settings row reflects "not
                // running" as well.
                _zapretState = state;
                await Dispatcher.BeginInvoke(new Action(() => UpdateZapretSettingsRow()));

                if (!state.IsRunning)
                    return;

                // Во время авто-проверки AlreadyFixed не показываем: всё в порядке, заниматься нечем.
                ShowZapretStateModal(state, includeAlreadyFixed: false);
            }
            catch (Exception ex)
            {
                Log.Add($"[Zapret] LaunchZapretCheck: {ex}", ELogType.Error);
            }
        }

        /// <summary>
        /// Maps a detected state to a modal. NeedFix gets two buttons: the first opens the lists
        /// folder and closes the box; the second starts ApplyZapretFixAsync fire-and-forget and is
        /// expanded. AlreadyFixed is shown only when includeAlreadyFixed is true. Otherwise it
        /// falls to default, which, like any other state, just logs.
        /// </summary>
        private void ShowZapretStateModal(ZapretFix.ZapretState state, bool includeAlreadyFixed)
        {
            Log.Add($"[Zapret] показываем окно для состояния {state.State}", ELogType.Message);

            switch (state.State)
            {
                case ZapretFix.EState.NeedFix:
                    ShowZapretModal(
                        BuildZapretNeedFixMessage(),
                        new List<CMessageBlock.Button>
                        {
                            new(Dictionary.GetValue("Сделаю сам", Language), CMessageBlock.EButtonType.CloseBox,
                                onClick: OpenZapretListsFolder),
                            new(Dictionary.GetValue("Сделаем мы", Language), CMessageBlock.EButtonType.Any,
                                onClick: () => _ = ApplyZapretFixAsync(),
                                expand: true)
                        });
                    break;

                case ZapretFix.EState.Unfixable:
                    ShowZapretModal(BuildZapretUnfixableMessage(), BuildZapretOkButton());
                    break;

                case ZapretFix.EState.FilesNotFound:
                    ShowZapretModal(BuildZapretFilesNotFoundMessage(), BuildZapretOkButton());
                    break;

                case ZapretFix.EState.AlreadyFixed when includeAlreadyFixed:
                    ShowZapretModal(BuildZapretAlreadyFixedMessage(), BuildZapretOkButton());
                    break;
                default:
                    Log.Add($"[Zapret] окно не нужно, состояние {state.State}", ELogType.Message);
                    break;
            }
        }

        /// <summary>
        /// Builds a new one-button list on each call, because the list is handed to the message
        /// block's settings.
        /// </summary>
        private List<CMessageBlock.Button> BuildZapretOkButton()
        {
            return new List<CMessageBlock.Button>
            {
                new(Dictionary.GetValue("Понятно", Language), CMessageBlock.EButtonType.CloseBox)
            };
        }

        /// <summary>
        /// Posts the whole modal setup to the Dispatcher and returns at once, so callers on any
        /// thread do not wait for display. Because the returned task is not awaited, the try/catch
        /// inside the lambda is what keeps an exception from being lost, and it logs it instead.
        /// </summary>
        private void ShowZapretModal(string message, List<CMessageBlock.Button> buttons)
        {
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    var settings = new CMessageBlock.MessageBlockSettings(
                        message,
                        Dictionary.GetValue("Обнаружен Zapret", Language),
                        true, false, false)
                    {
                        Buttons = buttons,
                        SpreadButtons = buttons.Count == 2
                    };

                    var block = new CMessageBlock(settings, Language);

                    // The handler is declared as null first so the lambda can refer to itself and
                    // unsubscribe after removing the closed block from messageblocks_panel.
                    CMessageBlock.ClosedDelegate? closed = null;
                    closed = async (type, result) =>
                    {
                        await Dispatcher.BeginInvoke(new Action(() => messageblocks_panel.Children.Remove(type)));
                        type.Closed -= closed;
                    };
                    block.Closed += closed;

                    // The block is compiled before it is added to the panel and shown.
                    block.Compile();
                    AddMessageBlock(block);
                    await block.Show();

                    Log.Add("[Zapret] окно показано", ELogType.Message);
                }
                catch (Exception ex)
                {
                    Log.Add($"[Zapret] ShowZapretModal: {ex}", ELogType.Error);
                }
            }));
        }

        /// <summary>
        /// Uses the lists directory from the last detection; with no state, a blank path or a
        /// missing directory it silently does nothing.
        /// </summary>
        private void OpenZapretListsFolder()
        {
            try
            {
                var folder = _zapretState?.ListsDirectory;

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{folder}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Add($"[Zapret] OpenZapretListsFolder: {ex.Message}", ELogType.Error);
            }
        }

        /// <summary>
        /// Called when settings open. For a non-Russian interface it clears _zapretState so the
        /// button hides. Otherwise it detects in the background and marshals back to the UI thread,
        /// where both the field assignment and the row update happen.
        /// </summary>
        public void RefreshZapretSettingsRow()
        {
            Log.Add("[Zapret] перепроверка при открытии настроек", ELogType.Message);

            if (Language != Dictionary.ELang.Ru)
            {
                _zapretState = null;
                UpdateZapretSettingsRow();
                return;
            }

            Task.Run(() =>
            {
                var state = Cls.ZapretFix.Detect();

                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _zapretState = state;
                    UpdateZapretSettingsRow();
                }));
            });
        }

        /// <summary>
        /// The button is shown only when the interface is Russian, a state exists and that state
        /// reports IsRunning; Collapsed removes it from the layout rather than leaving a gap.
        /// </summary>
        private void UpdateZapretSettingsRow()
        {
            try
            {
                var state = _zapretState;
                var visible = Language == Dictionary.ELang.Ru &&
                              state != null && state.IsRunning;

                Log.Add($"[Zapret] кнопка в настройках: {(visible ? "показываем" : "скрыта")} " +
                        $"(язык {Language}, состояние {state?.State.ToString() ?? "не определено"})",
                    ELogType.Message);

                zapret_settings_button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Log.Add($"[Zapret] UpdateZapretSettingsRow: {ex}", ELogType.Error);
            }
        }

        /// <summary>
        /// Fire-and-forget; ShowZapretDialogAsync catches and logs its own exceptions.
        /// </summary>
        public void OnZapretSettingsButtonClick()
        {
            Log.Add("[Zapret] нажата кнопка Zapret в настройках", ELogType.Message);
            _ = ShowZapretDialogAsync();
        }

        /// <summary>
        /// Detects again on every click, so the reply reflects the current state rather than the
        /// cached one. When started from the UI thread, the code after the await resumes there, so
        /// updating the row is on the right thread.
        /// </summary>
        private async Task ShowZapretDialogAsync()
        {
            try
            {
                var state = await Task.Run(() => ZapretFix.Detect());

                _zapretState = state;
                UpdateZapretSettingsRow();

                if (!state.IsRunning)
                {
                    // The toast stays for 4000 ms.
                    ShowToast("Zapret не запущен — исправлять нечего", ToastType.Info, 4000);
                    return;
                }

                // В ручном режиме AlreadyFixed показываем: пользователь ждёт ответа на вопрос.
                ShowZapretStateModal(state, includeAlreadyFixed: true);
            }
            catch (Exception ex)
            {
                Log.Add($"[Zapret] ShowZapretDialogAsync: {ex}", ELogType.Error);
            }
        }
    }
}
