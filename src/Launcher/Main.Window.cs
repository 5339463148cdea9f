using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Cls.Enums;
using Cls.SysInfo;
using Launcher.components;
using Launcher.components.PanelChanger;
using Launcher.components.PanelChanger.Models;
using Launcher.Services;

namespace Launcher
{
    /// <summary>
    /// The main window's state, data loading, navigation between its four panels and the joins of
    /// its jobs; the handlers themselves live in the other Main files.
    /// </summary>
    public partial class Main
    {
        private const double DesignWidth = 1100;
        private const double DesignHeight = 680;
        private const double UiScaleMax = 1.25;

        /// <summary>
        /// Win32 message sent when the window's DPI changes, for example on a move to a monitor
        /// with another scale.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// Makes MonitorFromWindow return the nearest monitor instead of none when the window lies
        /// on no monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(nint hMonitor, ref UIS_MONITORINFO mi);

        /// <summary>
        /// Field order and sizes must match the Win32 RECT, since the struct is filled by native
        /// code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UIS_RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// Must match the Win32 MONITORINFO layout; cbSize has to hold the struct's size before
        /// GetMonitorInfo is called, or the call fails. rcWork is the monitor minus the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UIS_MONITORINFO
        {
            public int cbSize;
            public UIS_RECT rcMonitor;
            public UIS_RECT rcWork;
            public uint dwFlags;
        }

        private double _lastFitScale = 1.0;
        private double _savedUiScale = 1.0;
        private double _pendingUiScale = 1.0;
        private bool _uiScaleClampedForSession;
        private bool _uiScaleInitialApply;
        private bool _uiScaleRowBound;
        private HwndSource? _uiScaleHwndSource;
        /// <summary>
        /// A set, so a popup added twice is tracked once.
        /// </summary>
        private readonly HashSet<Popup> _uiScaleTrackedPopups = new();

        private readonly Queue<(string message, ToastType type)> _toastQueue = new();
        private static readonly Color SysCheckBadColor = Color.FromRgb(255, 59, 92);

        public CApi Api { get; }
        public string Session { get; set; } = "";
        public User_? User { get; private set; }
        public CProduct? ShowedProduct { get; private set; }
        private CProductPrice? _selectedPrice;

        /// <summary>The interface language; hides FrameworkElement.Language.</summary>
        public new Dictionary.ELang Language => Settings.Instance.Language;

        private string? LastShowedAgainId { get; set; }
        private Action? _pendingInstructionAfterClose;
        private bool _activateKeySuccess;
        private CProduct? _activatedKeyProductSnapshot;
        private ZapretFix.ZapretState? _zapretState;
        private SysInfoReport? _sysInfoReport;

        private readonly CPanelChanger<EMainPanels> _panels;
        private readonly CUpdate _updates = new();
        private bool _serverSelectorStarted;

        public Main(CApi api)
        {
            Api = api;
            // Must run before the panel changer is built, since the named elements are null until
            // then.
            InitializeComponent();

            _panels = new CPanelChanger<EMainPanels>(panels_host, new List<CChangerItem<EMainPanels>>
            {
                new(EMainPanels.Welcome, welcome_panel),
                new(EMainPanels.Settings, settings_panel),
                new(EMainPanels.CheatInfo, cheatinfo_panel),
                new(EMainPanels.SysInfo, sysinfo_panel)
            }, null);
            _panels.ShowElement += Panels_ShowElement;
            _panels.HideElement += Panels_HideElement;

            // The event is subscribed on the type, so the mark from every CMessageBlock lands
            // here.
            CMessageBlock.SaveDontShowAgainMark += (_, id) => AddDoNotShowAgainAction(id);
            // The buy handler needs _selectedPrice to be set, so it follows every change of the
            // chosen period.
            cheatinfo_periods.SelectedIndex += price => _selectedPrice = price;
            cheatinfo_media.ShowMedia += (media, index) =>
            {
                media_viewer.LoadMedia(media, index);
                // The second argument ranks layers in this window: panels 1, media viewer 50,
                // modal overlay 100, critical error 500.
                ShowElement(media_viewer, 50);
            };
            media_viewer.CloseViewer += async () =>
            {
                await HideElementAsync(media_viewer);
                // Collapsed only after the fade, so the fade stays visible; collapsing also takes
                // the viewer out of layout and hit testing.
                media_viewer.Visibility = Visibility.Collapsed;
            };

            server_selector.ServerSelected += () =>
            {
                // RestartApp is called only when the chosen network differs from the current
                // server; a false return leaves the app running and shows an error.
                if (Settings.Instance.Network != Api.Server && !((App)Application.Current).RestartApp())
                    ShowToast(Dictionary.GetValue("Ошибка перезагрузки приложения", Language), ToastType.Error, 3000);
            };
            refcode_copytext.GetDictionaryValue += GetDictionaryValue_GetDictionaryValue;
            refcode_copytext.TrySaveRefCode += TrySaveRefCode;

            sysinfo_panel.BackRequested += () => _ = _panels.ChangePanel(EMainPanels.Welcome);
            sysinfo_panel.RefreshRequested += () => _ = RunSysCheck();
            sysinfo_panel.CopyRequested += CopySysInfoReport;
            sysinfo_panel.SaveRequested += SaveSysInfoReport;
            sysinfo_panel.FixRequested += OpenWindowsSetting;
            sysinfo_panel.DocRequested += OpenDocPage;
        }

        /// <summary>
        /// Texts are translated before the first panel is shown, and the Zapret check waits for the
        /// decorations.
        /// </summary>
        private async void Main_Loaded(object sender, RoutedEventArgs e)
        {
            SetTextsWithLanguage();
            await _panels.Init();
            cheatinfo_media.SetLanguage(Language);
            sysinfo_panel.SetLanguage(Language);
            if (NYDecorations.IsNewYear)
                await SetNYDecorations();
            await LaunchZapretCheck();
        }

        /// <summary>Main.xaml's fixed texts are their Russian dictionary keys; they are set once in the interface language.</summary>
        private void SetTextsWithLanguage()
        {
            // The current texts serve as dictionary keys, so a second call would look up already
            // translated text.
            foreach (var text in new[] { balance_caption, activatekey_open_text, products_caption, social_website_text, settings_heading,
                changepassword_open_text, refcode_caption, server_caption, uiscale_caption, uiscale_btn_save_text, uiscale_btn_cancel_text,
                period_caption, cheatinfo_buy_text, showsmallinstruction_text, setemail_button_text, changepassword_heading,
                changepassword_currentbox_placeholder, changepassword_textbox_placeholder, changepasswordconfirm_textblock_placeholder,
                changepassword_sendbutton_text, descriptionwindow_heading, descriptionwindow_accept_text, productinstruction_heading,
                productinstruction_accept_text, productinstruction_close_text, activatekey_heading, activatekey_submit_text,
                activatekey_success_text, criticalerror_heading, criticalerror_retry_text })
                text.Text = Dictionary.GetValue(text.Text, Language);
            foreach (var button in new[] { nav_welcome, nav_settings, nav_sysinfo })
                button.ToolTip = Dictionary.GetValue((string)button.ToolTip, Language);
            criticalerror_hint.Text = Dictionary.GetValue(criticalerror_hint.Text, Language);
            refcode_copytext.SetCopyButtonText(Dictionary.GetValue("Копировать", Language));
            refcode_copytext.SetSaveButtonText(Dictionary.GetValue("Сохранить", Language));
        }

        /// <summary>Restoring from the taskbar fades the window back in after the minimise fade-out.</summary>
        private void Main_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState != WindowState.Minimized)
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        }

        /// <summary>The media viewer takes the keys while it is open.</summary>
        private void Main_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Preview is tunnelling, so the viewer gets the key before the focused control does.
            if (media_viewer.IsVisible)
                media_viewer.KeyDown(e);
        }

        private async Task Panels_ShowElement(UIElement element, bool useAnimation, bool pending)
        {
            if (useAnimation)
                await ShowElementAsync(element, 1);
            else
                ShowElement(element, 1);
        }

        private async Task Panels_HideElement(UIElement element, bool useAnimation, bool pending)
        {
            if (useAnimation)
                await HideElementAsync(element);
            // Collapsed in both cases; without animation this is the only thing that hides the
            // element.
            element.Visibility = Visibility.Collapsed;
        }

        // ------------------------------------------------------------------------------------
        // Data
        // ------------------------------------------------------------------------------------

        /// <summary>The user and the products from the API; false, with the failure reported, when either fails.</summary>
        public async Task<bool> LoadDatas()
        {
            // User and products are requested in turn, and the second only when the first
            // succeeds. Nothing is changed until both have succeeded, so a failure leaves the
            // shown data as it was.
            var user = await Api.GetUser();
            if (!user.Success)
                return LoadFailed("user", user.ErrorText);

            var products = await Api.GetProducts();
            if (!products.Success)
                return LoadFailed("products", products.ErrorText);

            User = user.User;
            FillUser(user.User);
            FillProducts(products.Products);
            // The open product is swapped for its fresh copy with the same Id; when it is gone
            // from the list, the old object is kept.
            if (ShowedProduct != null)
                ShowedProduct = products.Products.FirstOrDefault(p => p.Id == ShowedProduct.Id) ?? ShowedProduct;
            return true;
        }

        private bool LoadFailed(string endpoint, string error)
        {
            Log.Add($"Main.LoadDatas: {endpoint}: {error}", ELogType.Error);
            SentryTelemetry.CaptureApiFailure("main.load_datas", Api.Server, endpoint, null, error);
            return false;
        }

        /// <summary>Reloads after a change; repeated calls within two seconds are one reload. A failure shows the critical-error panel.</summary>
        private async Task UpdateDatas()
        {
            var name = nameof(CUpdate.EUpdates.UpdateDatas);
            if (!_updates.CanUpdate(name, 2))
                return;
            // The time is marked before the load starts, so a call made while a slow load is still
            // running, and within two seconds, is dropped as well.
            _updates.SetUpdate(name);

            if (!await LoadDatas())
            {
                // Set Visible first: a collapsed element stays hidden whatever its opacity.
                criticalerrorpanel.Visibility = Visibility.Visible;
                ShowElement(criticalerrorpanel, 500);
            }
        }

        private void FillUser(User_ user)
        {
            welcome_username.Text = user.Username;
            // Invariant culture keeps a dot as the decimal sign whatever the system culture, so
            // 12.5 never shows as 12,5.
            welcome_balance.Text = user.Balance.ToString(CultureInfo.InvariantCulture);
            var hasEmail = !string.IsNullOrWhiteSpace(user.Email);
            security_email_value.Text = hasEmail ? user.Email : Dictionary.GetValue("Не привязан", Language);
            security_email_value.Foreground = new SolidColorBrush(hasEmail ? Color.FromRgb(221, 221, 221) : Color.FromRgb(122, 122, 122));
            bindemail_button.Text = Dictionary.GetValue(hasEmail ? "Изменить" : "Привязать", Language);
            refcode_copytext.RefCode = user.ReferralCode ?? "";
        }

        private void FillProducts(List<CProduct> products)
        {
            // Cleared first, so a reload replaces the cards instead of adding a second set.
            products_list.Children.Clear();
            foreach (var product in products)
            {
                // The card shows the cheapest price: with prices 500 for 30 days and 200 for 7
                // days it shows 200. Null or empty Prices leaves the line empty.
                var from = product.Prices?.OrderBy(p => p.Amount).FirstOrDefault();
                var card = new Border
                {
                    Style = (Style)FindResource("Card"),
                    Width = 240,
                    Margin = new Thickness(0, 0, 12, 12),
                    Cursor = Cursors.Hand,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = product.NameRu, Foreground = CachedBrushes.TextMain, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = from == null ? "" : $"{from.Amount} {from.Currency} / {GetDurationName(from, Language)}", Foreground = CachedBrushes.TextGray, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) }
                        }
                    }
                };
                // Each card's handler keeps its own product, because the foreach variable is new
                // in every iteration.
                card.MouseLeftButtonDown += (_, _) => OpenProduct(product);
                products_list.Children.Add(card);
            }
        }

        public static string GetDurationName(CProductPrice price, Dictionary.ELang lang)
        {
            // Duration 30 gives "30" followed by the word DescribeDays returns for 30 in that
            // language.
            return $"{price.Duration} {Cls.Any.Functions.DescribeDays((int)price.Duration, lang)}";
        }

        // ------------------------------------------------------------------------------------
        // Navigation and the product page
        // ------------------------------------------------------------------------------------

        private async void NavButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a Tag holding an EMainPanels value opens a panel; any other sender is ignored.
            if (sender is FrameworkElement { Tag: EMainPanels panel })
                await OpenPanel(panel);
        }

        private async Task OpenPanel(EMainPanels panel)
        {
            if (media_viewer.IsVisible)
                media_viewer.CloseEventViewer();
            // The scale row is bound before the panel change, so it is filled when the panel
            // appears.
            if (panel == EMainPanels.Settings)
                BindUiScaleRow();
            await _panels.ChangePanel(panel);
            if (panel == EMainPanels.Settings)
            {
                RefreshZapretSettingsRow();
                if (!_serverSelectorStarted)
                {
                    // The flag is set before the await, so opening Settings again while Init is
                    // running does not start it a second time.
                    _serverSelectorStarted = true;
                    await server_selector.Init();
                }
            }
            else if (panel == EMainPanels.SysInfo)
            {
                // The check runs again on every visit to the panel.
                await RunSysCheck();
            }
        }

        private void OpenProduct(CProduct product)
        {
            ShowedProduct = product;
            cheatinfo_name.Text = product.NameRu;
            cheatinfo_periods.Clear();
            // Cleared first, so a price of the previous product can never be bought here; a
            // product without prices leaves it null and the buy handler does nothing.
            _selectedPrice = null;
            if (product.Prices is { Count: > 0 } prices)
            {
                cheatinfo_periods.LoadDurations(prices.OrderBy(p => p.Duration).ToList());
                _selectedPrice = cheatinfo_periods.SelectedPrice;
            }
            cheatinfo_media.LoadMedia(product.Media ?? new List<CProductMedia>());
            showsmallinstruction_button.Visibility = string.IsNullOrWhiteSpace(product.Instruction) ? Visibility.Collapsed : Visibility.Visible;
            _ = OpenPanel(EMainPanels.CheatInfo);
        }

        private void cheatinfo_buy_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ShowedProduct == null || _selectedPrice == null || User == null) return;
            var payment = new Payment(Api, Session, User, ShowedProduct, _selectedPrice) { Owner = this };
            // Balance and products are reloaded once the user closes the payment window.
            payment.OnUserClosed += async () => await UpdateDatas();
            payment.Show();
        }

        // ------------------------------------------------------------------------------------
        // UI helpers
        // ------------------------------------------------------------------------------------

        public void ChangeOpacity(UIElement element, double opacity)
        {
            AnimationHelper.ChangeOpacity(element, opacity, 200);
        }

        private static void ChangeForeground(TextBlock textBlock, Color color)
        {
            // A new brush every time, because the current one may be a frozen shared brush that
            // cannot be animated. A non-solid foreground switches to the target colour at once.
            var from = (textBlock.Foreground as SolidColorBrush)?.Color ?? color;
            var brush = new SolidColorBrush(from);
            textBlock.Foreground = brush;
            AnimationHelper.AnimateBrushColor(brush, color, 200);
        }

        private static void AnimateBorderHover(object sender, bool enter, Brush normalBorder, Brush hoverBorder, Brush normalBg, Brush hoverBg)
        {
            if (sender is not Border border) return;
            border.BorderBrush = enter ? hoverBorder : normalBorder;
            border.Background = enter ? hoverBg : normalBg;
        }

        /// <summary>Shows the modal overlay with only this panel in it; instant skips the fade.</summary>
        private void ShowMessageBlock(UIElement panel, bool instant)
        {
            // All other dialogs are collapsed, so one left open earlier never shows through.
            foreach (UIElement child in messagebox_panels.Children)
                child.Visibility = child == panel ? Visibility.Visible : Visibility.Collapsed;
            if (instant)
            {
                // Removing the running animation is required: an active opacity animation
                // overrides the local value set below.
                messagebox.BeginAnimation(OpacityProperty, null);
                messagebox.Opacity = 1;
                Panel.SetZIndex(messagebox, 100);
            }
            else
            {
                ShowElement(messagebox, 100);
            }
        }

        private void AddMessageBlock(CMessageBlock block)
        {
            messageblocks_panel.Children.Add(block);
        }

        private void AddDoNotShowAgainAction(string id)
        {
            // Each id is stored once, and settings are saved only when the list changes.
            if (Settings.Instance.DoNotShowAgain.Contains(id)) return;
            Settings.Instance.DoNotShowAgain.Add(id);
            SaveSettingsInBackground();
        }

        private string LocalizeSysText(string key, object[]? args)
        {
            var text = Dictionary.GetValue(key, Language);
            // Without arguments the text is returned unformatted, so braces in it stay literal. A
            // translation whose placeholders do not match the arguments is returned as it is, not
            // thrown.
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        // ------------------------------------------------------------------------------------
        // Referral code, key activation, Zapret, system check
        // ------------------------------------------------------------------------------------

        private async Task<bool> TrySaveRefCode(string code)
        {
            var result = await Api.SetReferralCode(code);
            if (!result.Success)
            {
                ShowToast(result.ErrorText, ToastType.Error, 3000);
                return false;
            }
            await UpdateDatas();
            return true;
        }

        private void activatekey_textbox_TextChanged(object sender, TextChangedEventArgs e) => UpdateActivateKeyButton();

        private void UpdateActivateKeyButton()
        {
            var enabled = !string.IsNullOrWhiteSpace(activatekey_textbox.Text);
            activatekey_submit_button.IsEnabled = enabled;
            activatekey_submit_button.Opacity = enabled ? 1.0 : 0.4;
        }

        private async void activatekey_submit_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Disabled before the request, so clicks during the await are ignored.
            if (!activatekey_submit_button.IsEnabled) return;
            activatekey_submit_button.IsEnabled = false;
            ShowLoader();
            var result = await Api.ActivateKey(activatekey_textbox.Text.Trim());
            HideLoader();
            activatekey_input_state.Visibility = Visibility.Collapsed;
            // Holds the outcome of the last attempt.
            _activateKeySuccess = result.Success;
            if (result.Success)
            {
                _activatedKeyProductSnapshot = result.Product;
                activatekey_success_product.Text = result.Product?.NameRu ?? "";
                activatekey_success_state.Visibility = Visibility.Visible;
                await UpdateDatas();
            }
            else
            {
                activatekey_error_text.Text = result.ErrorText;
                activatekey_error_state.Visibility = Visibility.Visible;
            }
        }

        private void zapret_settings_button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => OnZapretSettingsButtonClick();

        /// <summary>Adds the launcher's domains to Zapret's exclusion lists off the UI thread, reports the result and detects again.</summary>
        private async Task ApplyZapretFixAsync()
        {
            // A local copy, so the state passed to Apply cannot change while it runs off the UI
            // thread.
            var state = _zapretState;
            if (state == null) return;
            var result = await Task.Run(() => ZapretFix.Apply(state));
            if (result.Success)
                ShowToast("Готово: адреса добавлены в исключения Zapret", ToastType.Success, 4000);
            else
                ShowToast("Не удалось изменить списки Zapret: " + result.Error, ToastType.Error, 5000);
            // Detected again whether or not Apply succeeded, so the row shows the real state of
            // the lists.
            _zapretState = await Task.Run(ZapretFix.Detect);
            UpdateZapretSettingsRow();
        }

        private async Task RunSysCheck()
        {
            sysinfo_panel.SetLanguage(Language);
            sysinfo_panel.SetBusy(true);
            try
            {
                // Collect runs on the thread pool; Render runs back on the UI thread after the
                // await. A failure is only logged and keeps the previous report, and the busy
                // state is always cleared.
                _sysInfoReport = await Task.Run(SysCollector.Collect);
                sysinfo_panel.Render(_sysInfoReport);
            }
            catch (Exception ex)
            {
                Log.Add("[SysInfo] проверка не удалась: " + ex.Message, ELogType.Error);
            }
            finally
            {
                sysinfo_panel.SetBusy(false);
            }
        }

        // ------------------------------------------------------------------------------------
        // UI scale row
        // ------------------------------------------------------------------------------------

        private void uiscale_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => OnUiScaleSliderChanged(e.NewValue);

        private void uiscale_preset_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string tag })
                OnUiScalePresetClick(double.Parse(tag, CultureInfo.InvariantCulture));
        }

        private void uiscale_btn_save_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => OnUiScaleSaveClick();

        private void uiscale_btn_cancel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => OnUiScaleCancelClick();

        /// <summary>The chosen step is orange; a step larger than the screen fits is dimmed.</summary>
        private static void PaintPreset(Border preset, int presetPct, int currentPct, int fitPct)
        {
            var selected = presetPct == currentPct;
            preset.Background = selected ? CachedBrushes.OrangeA0F : CachedBrushes.WhiteA05;
            preset.BorderBrush = selected ? CachedBrushes.OrangeA80 : CachedBrushes.WhiteA0A;
            // With the screen fitting 110%, the 125% step is dimmed but can still be chosen.
            preset.Opacity = presetPct > fitPct ? 0.5 : 1.0;
        }

        /// <summary>Says when the chosen scale is larger than the screen fits, so the window is shown smaller.</summary>
        private void UpdateClampHint()
        {
            // The 0.001 margin keeps rounding noise such as 1.0999999 against 1.1 from showing the
            // hint. The shown percentage is rounded: a fit of 1.136 reads 114%.
            var clamped = _pendingUiScale > _lastFitScale + 0.001;
            uiscale_clamp_hint.Visibility = clamped ? Visibility.Visible : Visibility.Collapsed;
            if (clamped)
                uiscale_clamp_hint.Text = string.Format(Dictionary.GetValue("Экран вмещает не больше {0}% — окно будет показано в этом размере", Language),
                    (int)Math.Round(_lastFitScale * 100));
        }
    }
}
