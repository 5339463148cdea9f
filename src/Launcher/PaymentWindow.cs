/*
 * Runs a checkout window for one product. On load it shows a loader, fetches payment systems
 * through CApi, fills the method list, period pills and price fields, and then shows the checkout
 * panel; if both the user and the product are FromReseller, it shows a reseller redirect panel
 * instead. The pay button, reseller button and reseller icon share the _confirmPaymentInFlight
 * flag, and each one ends in ConfirmPayment. ConfirmPayment builds a one-item cart from
 * PriceAmount, calls Api.Buy, sets Result and switches to the free, external-payment, reseller or
 * error panel. Panels in AllBlocks are swapped by fading opacity and moving z-index; only the
 * panel being shown has its Visibility set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Launcher.components;

namespace Launcher;

public partial class Payment : Window
{
    /// <summary>
    /// Filled only when Buy returns a URL starting with "https"; the open-URL button reads it and
    /// does nothing while it is empty.
    /// </summary>
    public string PaymentUrl { get; set; } = "";
    public CProduct Product { get; set; } = new CProduct();
    public CProductPrice PriceAmount { get; set; } = new CProductPrice();
    public List<CProductPrice> AllPrices { get; set; } = new List<CProductPrice>();
    /// <summary>
    /// Starts as None, so it stays None if the window closes before a purchase ends; ConfirmPayment
    /// sets it in each branch that gets a usable result.
    /// </summary>
    public PaymentResult Result { get; set; } = PaymentResult.None;

    private int _frozenProductId;
    private int _frozenPriceId;
    private string _frozenProductName;

    public List<CPaymentSystem> PaymentSystems { get; set; } = new List<CPaymentSystem>();
    public CApi Api;
    public string Session = "";
    public User_ User { get; set; }

    private const double DesignWidth = 420;
    private const double DesignHeight = 650;

    /// <summary>
    /// Every read returns the current settings language. Assignments are discarded, so translated
    /// texts follow whatever the settings hold at the moment of each call.
    /// </summary>
    private Dictionary.ELang Language
    {
        get => Cls.Settings.Instance.Language;
        set { }
    }

    /// <summary>
    /// Empty until Window_Loaded fills it, so HideAllBlocks and ShowOnlyThisBlock do nothing if
    /// they are called earlier.
    /// </summary>
    private List<UIElement> AllBlocks { get; set; } = new List<UIElement>();
    /// <summary>
    /// Holds the display names in PaymentSystems order, so a name's list index is also the
    /// CListItem Id that ConfirmPayment uses to find the method again. It stays null until
    /// SetPaymentInfo gets systems.
    /// </summary>
    private List<string> Payments { get; set; }

    /// <summary>
    /// Stops a second click from starting another purchase while an earlier ConfirmPayment call is
    /// still awaiting.
    /// </summary>
    private bool _confirmPaymentInFlight;

    /// <summary>
    /// Stores the session objects and builds AllPrices before InitializeComponent, so the
    /// XAML-bound fields exist before any handler can run.
    /// </summary>
    public Payment(CApi api, string session, User_ user, CProduct product, CProductPrice priceamount)
    {
        Api = api;
        Dictionary.Load();
        Session = session;
        User = user;
        Product = product;
        PriceAmount = priceamount;
        _frozenProductId = product.Id;
        _frozenPriceId = priceamount.Id;
        _frozenProductName = product.NameRu ?? "";
        var srcPrices = product.Prices;
        // Copies the prices into new objects sorted by ascending Duration. From here on,
        // PriceAmount points at these copies and not at the entries in product.Prices.
        var cloned = srcPrices?
            .Select(p => new CProductPrice { Id = p.Id, Amount = p.Amount, Currency = p.Currency, Duration = p.Duration })
            .OrderBy(p => p.Duration)
            .ToList();
        // If the product has no prices, a single copy of the passed price is used instead. This
        // keeps AllPrices non-empty, so AllPrices[0] below cannot fail.
        if (cloned == null || cloned.Count <= 0)
        {
            cloned = new List<CProductPrice>
            {
                new CProductPrice { Id = priceamount.Id, Amount = priceamount.Amount, Currency = priceamount.Currency, Duration = priceamount.Duration }
            };
        }

        AllPrices = cloned;
        // Picks the copy whose Id matches the requested price. For example, with Id 7 among the
        // prices, PriceAmount becomes that copy; if 7 is absent, it falls back to the
        // shortest-duration price.
        PriceAmount = AllPrices.FirstOrDefault(p => p.Id == priceamount.Id) ?? AllPrices[0];
        InitializeComponent();
    }

    public event OnUserEvent_Close OnUserClosed;
    public delegate void OnUserEvent_Close();

    /// <summary>
    /// Shrinks the 420x650 layout only when the work area is too small. For a 1366x600 work area,
    /// wY≈3.25 and hY≈0.923, so fY≈0.923 and the window becomes about 388x600. Any factor of 1 or
    /// more leaves the window unchanged.
    /// </summary>
    private void ApplyScreenFitScaling()
    {
        var wa = SystemParameters.WorkArea;
        double wY = wa.Width / DesignWidth;
        var hY = wa.Height / DesignHeight;
        double fY = Math.Min(wY, hY);
        if (fY >= 1d)
            return;
        // Sets a lower bound of half size, so on very small screens the window may still overflow
        // but stays readable.
        fY = Math.Max(fY, 0.5);
        Width = DesignWidth * fY;
        Height = DesignHeight * fY;
        rootGrid.LayoutTransform = new ScaleTransform(fY, fY);
    }

    /// <summary>
    /// Runs once the window is loaded, because AllBlocks needs the named XAML elements and scaling
    /// needs the real work area.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyScreenFitScaling();
        AllBlocks = new List<UIElement>
        {
            pp_selectmethod_otherinfo, message_order_status, message_order_status_payment,
            reseller_redirect_panel, error_panel, loader
        };
        // Starts fully transparent so the 300 ms fade at the end reveals the prepared content
        // instead of a flash of unstyled panels.
        Opacity = 0;
        Visibility = Visibility.Visible;
        loader.Opacity = 1;
        Panel.SetZIndex(loader, 99);
        HideAllBlocks();
        SetTextsWithLanguage();
        // Subscribes before the method list is loaded, so the first LoadItems growth also scrolls
        // the checkout view.
        pp_smoi_info_method_value.SizeChanged += PaymentMethodList_SizeChanged;
        // SetPaymentInfo is async void and is not awaited, so the fade-in below starts while
        // payment systems are still being fetched.
        SetPaymentInfo();
        var opacity = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(300)))
            { EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut } };
        BeginAnimation(OpacityProperty, opacity);
    }

    /// <summary>
    /// Hides each block instantly with no animation, giving SetPaymentInfo a clean starting state.
    /// </summary>
    private void HideAllBlocks()
    {
        foreach (var item in AllBlocks)
        {
            item.Opacity = 0;
            Panel.SetZIndex(item, -1);
        }
    }

    /// <summary>
    /// Maps API error codes to translated messages. Empty codes, product_not_found, price_not_found
    /// and any unknown code all give the same generic retry message.
    /// </summary>
    private string MapPaymentError(string apiError)
    {
        if (string.IsNullOrEmpty(apiError))
            return Dictionary.GetValue("Произошла ошибка, попробуйте позже", Language);
        return apiError switch
        {
            "insufficient_balance" => Dictionary.GetValue("Недостаточно средств на балансе", Language),
            "already_purchased" => Dictionary.GetValue("Подписка уже активна", Language),
            "payment_system_unavailable" => Dictionary.GetValue("Способ оплаты временно недоступен", Language),
            "frozen_account" => Dictionary.GetValue("Аккаунт заморожен", Language),
            "invalid_coupon" => Dictionary.GetValue("Ключ недействителен", Language),
            "product_not_found" or "price_not_found" => Dictionary.GetValue("Произошла ошибка, попробуйте позже", Language),
            _ => Dictionary.GetValue("Произошла ошибка, попробуйте позже", Language)
        };
    }

    /// <summary>
    /// Fades out every block except the target over 200 ms. Passing null hides all blocks. An
    /// element that is not in AllBlocks is never shown, so every block just fades out.
    /// </summary>
    private void ShowOnlyThisBlock(UIElement element)
    {
        foreach (var item in AllBlocks)
        {
            if (element == null || item != element)
                HideElement(item, 200);
            else
            {
                // Resets to 0 first so the panel always fades in from invisible, even if it was
                // half-visible from an earlier switch.
                element.Opacity = 0;
                element.Visibility = Visibility.Visible;
                ShowElement(element, 9, 200);
            }
        }
    }

    private void TopButton_MouseEnter(object sender, MouseEventArgs e)
    {
        // Expects the sender to be a Grid with at least one Rectangle child; First throws if there
        // is none.
        var buttonGrid = (Grid)sender;
        var highlight = buttonGrid.Children.OfType<Rectangle>().First();
        var animation = new DoubleAnimation
        {
            From = highlight.Opacity,
            To = 0.05,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
        };
        highlight.BeginAnimation(OpacityProperty, animation);
    }

    private void TopButton_MouseLeave(object sender, MouseEventArgs e)
    {
        var buttonGrid = (Grid)sender;
        var highlight = buttonGrid.Children.OfType<Rectangle>().First();
        var animation = new DoubleAnimation
        {
            From = highlight.Opacity,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
        };
        highlight.BeginAnimation(OpacityProperty, animation);
    }

    private void close_application_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        var windowState = WindowState;
        var animDuration = new Duration(TimeSpan.FromMilliseconds(200));
        var ease = new PowerEase { EasingMode = EasingMode.EaseOut };
        // Only a return to Normal triggers the fade back to full opacity; Minimized and Maximized
        // leave opacity untouched.
        if (windowState != WindowState.Normal)
            return;
        var animation = new DoubleAnimation(1, animDuration) { EasingFunction = ease };
        BeginAnimation(OpacityProperty, animation);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Fires on every close, including the Close calls made from ConfirmPayment and the
        // reseller close button, not just the title-bar button.
        OnUserClosed?.Invoke();
    }

    public async Task ChangeOpacityAsync(UIElement element, double opacity)
    {
        AnimationHelper.ChangeOpacity(element, opacity, 200);
        // Waits as long as the animation lasts, so callers that await can continue only after the
        // fade ends.
        await Task.Delay(200);
    }

    /// <summary>
    /// Shows the loader, then picks one of three results: the reseller panel, the error panel, or
    /// the filled checkout panel. Exceptions are swallowed, which leaves the loader showing.
    /// </summary>
    public async void SetPaymentInfo()
    {
        try
        {
            ShowOnlyThisBlock(loader);
            // Gives the loader fade-in time to finish before the panel contents change.
            await Task.Delay(300);
            // Reseller users buying reseller products skip payment systems completely; the window
            // is shortened to 380 and only the redirect panel is offered.
            if (User.FromReseller && Product.FromReseller)
            {
                this.Height = 380;
                reseller_product_name.Text = Product.NameRu;
                reseller_description.Text = Dictionary.GetValue(
                    "Для покупки данного продукта перейдите на сайт продавца", Language);
                reseller_button_text.Text = Dictionary.GetValue("Перейти на сайт", Language);
                ShowOnlyThisBlock(reseller_redirect_panel);
                return;
            }

            var tg_systems = await Api.GetPaymentSystems();
            if (!tg_systems.Success)
            {
                // The API error text goes straight through Dictionary.GetValue, not through
                // MapPaymentError.
                error_textblock_panel.Text = Dictionary.GetValue(tg_systems.ErrorText, Language);
                ShowOnlyThisBlock(error_panel);
                return;
            }

            PaymentSystems = tg_systems.PaymentSystems;
            Payments = new List<string>();
            // The list shows Russian or English names by language. ConfirmPayment later matches
            // against both fields, so either choice resolves back to the same system.
            if (Language == Dictionary.ELang.Ru)
                Payments = PaymentSystems.Select(x => x.name).ToList();
            else
                Payments = PaymentSystems.Select(x => x.name_en).ToList();
            if (Payments.Count == 0)
            {
                error_textblock_panel.Text = Dictionary.GetValue(
                    "В данный момент, нет доступных методов пополнения", Language);
                ShowOnlyThisBlock(error_panel);
                return;
            }

            // Each item's Id is its index in Payments, which is the link ConfirmPayment depends
            // on.
            var number = new List<CList.CListItem>();
            for (var i = 0; i < Payments.Count; i++)
                number.Add(new CList.CListItem(i, Payments[i]));
            pp_smoi_info_method_value.LoadItems(number);
            payment_methods_group.Visibility = Visibility.Visible;
            pp_smoi_info_product_value.Text = Product.NameRu;
            // Uses the bonus selector's current index, so a toggle made before loading is still
            // reflected.
            pp_smoi_info_summ_info_value.Text = GetOrderSumString(SELECT_pp_smoi_info_use_bonuses.ChangeIndex);
            pp_smoi_total_value.Text = pp_smoi_info_summ_info_value.Text;
            pp_smoi_info_period_value.Text = Main.GetDurationName(PriceAmount, Language);
            // Shows User.Balance with the current price's currency; no conversion happens here.
            pp_smoi_bonus_hint.Text =
                $"{Dictionary.GetValue("Доступно", Language)}: {User.Balance}{PriceAmount.Currency} {Dictionary.GetValue("бонусов", Language)}";
            PopulatePeriodSelector();
            ShowOnlyThisBlock(pp_selectmethod_otherinfo);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows a notification for delay milliseconds between 200 ms fades. A call is dropped if the
    /// notification is not fully transparent, whether it is visible or still fading.
    /// </summary>
    public async void Message(string error, int delay = 2500)
    {
        try
        {
            await Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (notifation.Opacity != 0)
                    return;
                notifationtext.Text = error;
                Panel.SetZIndex(notifation, 99);
                var animation = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(200)))
                    { EasingFunction = new PowerEase() };
                notifation.BeginAnimation(OpacityProperty, animation);
                await Task.Delay(delay);
                animation = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(200)))
                    { EasingFunction = new PowerEase() };
                notifation.BeginAnimation(OpacityProperty, animation);
                await Task.Delay(200);
                Panel.SetZIndex(notifation, -1);
            }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Lowers z-index only after the fade, so the element stays on top while it disappears.
    /// </summary>
    public async Task HideElementAsync(UIElement element, int duration = 200)
    {
        await Dispatcher.BeginInvoke(new Action(() =>
        {
            AnimationHelper.ChangeOpacity(element, 0, duration);
        }));
        await Task.Delay(duration);
        Panel.SetZIndex(element, -1);
    }

    /// <summary>
    /// A fire-and-forget form of HideElementAsync. Callers go on at once, and any exception is
    /// swallowed.
    /// </summary>
    public async void HideElement(UIElement element, int duration = 200)
    {
        try
        {
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                AnimationHelper.ChangeOpacity(element, 0, duration);
            }));
            await Task.Delay(duration);
            Panel.SetZIndex(element, -1);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Raises z-index at once so the element is on top while it fades in to full opacity.
    /// </summary>
    public void ShowElement(UIElement element, int zIndex = 9, int duration = 200)
    {
        Panel.SetZIndex(element, zIndex);
        AnimationHelper.ChangeOpacity(element, 1, duration);
    }

    public async Task ShowElementAsync(UIElement element, int zIndex = 9, int duration = 200)
    {
        ShowElement(element, zIndex, duration);
        await Task.Delay(duration);
    }

    private void SetTextsWithLanguage()
    {
        TEXT_pp_smoi_info_product.Text = Dictionary.GetValue("Продукт", Language).ToUpper();
        TEXT_pp_smoi_info_summ.Text = Dictionary.GetValue("Стоимость", Language);
        loader_textblock.Text = Dictionary.GetValue("Пожалуйста, подождите...", Language);
        pp_smoi_header.Text = Dictionary.GetValue("Оформление заказа", Language);
        TEXT_pp_smoi_info_period.Text = Dictionary.GetValue("Период", Language);
        TEXT_pp_period_label.Text = Dictionary.GetValue("Период", Language);
        TEXT_pp_smoi_info_method.Text = Dictionary.GetValue("Способ оплаты", Language);
        pp_smoi_confirm_button_text.Text = Dictionary.GetValue("Оплатить", Language);
        message_order_status_textblock.Text = Dictionary.GetValue("Заказ успешно оплачен!", Language);
        message_order_status_payment_open_url_text.Text = Dictionary.GetValue("Перейти к оплате", Language);
        message_order_status_payment_textblock.Text = Dictionary.GetValue(
            "Перейдите на сайт платежной системы и завершите платеж. После оплаты закройте данное окно", Language);
        TEXT_pp_smoi_info_use_bonuses.Text = Dictionary.GetValue("Использовать бонусы", Language);
        message_order_success_reseller_textblock.Text = Dictionary.GetValue(
            "Для покупки свяжитесь с продавцом используя информацию ниже", Language);
        mes_ord_s_reseller_close.Text = Dictionary.GetValue("Закрыть окно", Language);
        // Item1 is "no" at index 0 and Item2 is "yes" at index 1; every check treats any nonzero
        // ChangeIndex as using bonuses.
        SELECT_pp_smoi_info_use_bonuses.Item1 = Dictionary.GetValue("Нет", Language);
        SELECT_pp_smoi_info_use_bonuses.Item2 = Dictionary.GetValue("Да", Language);
        TEXT_pp_smoi_total_label.Text = Dictionary.GetValue("Итого к оплате", Language) + ":";
        message_order_status_subtitle.Text = Dictionary.GetValue("Закрыть окно", Language);
        message_order_close_text.Text = Dictionary.GetValue("Закрыть", Language);
    }

    /// <summary>
    /// Rebuilds the period pills from AllPrices. Clearing first means repeated calls never create
    /// duplicate pills.
    /// </summary>
    private void PopulatePeriodSelector()
    {
        payment_period_selector.Children.Clear();
        // With one price or none there is nothing to choose, so both the label and the scroller
        // are collapsed.
        if (AllPrices.Count <= 1)
        {
            TEXT_pp_period_label.Visibility = Visibility.Collapsed;
            period_scroll.Visibility = Visibility.Collapsed;
            return;
        }

        TEXT_pp_period_label.Visibility = Visibility.Visible;
        period_scroll.Visibility = Visibility.Visible;
        // More than four prices switches to compact pills. For example, five prices give padding
        // 10/6, font size 11, and a hidden but still scrollable horizontal bar; four or fewer
        // disable horizontal scrolling.
        var compact = AllPrices.Count > 4;
        period_scroll.HorizontalScrollBarVisibility = compact
            ? ScrollBarVisibility.Hidden
            : ScrollBarVisibility.Disabled;
        foreach (var p in AllPrices)
        {
            var label = Main.GetDurationName(p, Language);
            var priceStr = $"{p.Amount} {p.Currency}";
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = compact ? new Thickness(10, 6, 10, 6) : new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 6, compact ? 0 : 6),
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                Tag = p
            };
            var txt = new TextBlock
            {
                Text = label + " — " + priceStr,
                FontSize = compact ? 11 : 12,
                FontFamily = (FontFamily)FindResource("AppFont")
            };
            pill.Child = txt;
            pill.MouseLeftButtonDown += PeriodPill_Click;
            pill.MouseEnter += PeriodPill_MouseEnter;
            pill.MouseLeave += PeriodPill_MouseLeave;
            payment_period_selector.Children.Add(pill);
        }

        UpdatePeriodSelection();
    }

    /// <summary>
    /// Turns vertical wheel movement into horizontal scrolling. A positive Delta, from rolling up,
    /// lowers the offset and moves left; Handled stops the outer viewer from scrolling too.
    /// </summary>
    private void PeriodScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Marks the pill whose price Id equals PriceAmount.Id. The foreach cast to Border holds
    /// because PopulatePeriodSelector adds only Borders.
    /// </summary>
    private void UpdatePeriodSelection()
    {
        foreach (Border pill in payment_period_selector.Children)
        {
            var tag = pill.Tag as CProductPrice;
            var isSel = tag?.Id == PriceAmount.Id;
            var txt = (pill.Child as TextBlock);
            if (isSel)
            {
                pill.Background = new SolidColorBrush(Color.FromRgb(34, 36, 40));
                pill.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 252, 166, 63));
                // The thicker left edge, together with the accent text color, marks the selected
                // period.
                pill.BorderThickness = new Thickness(3, 1, 1, 1);
                if (txt != null) txt.Foreground = new SolidColorBrush(Color.FromRgb(252, 166, 63));
            }
            else
            {
                pill.Background = Brushes.Transparent;
                pill.BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
                pill.BorderThickness = new Thickness(1);
                if (txt != null) txt.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            }
        }
    }

    private void PeriodPill_Click(object sender, MouseButtonEventArgs e)
    {
        // Changing PriceAmount here is what makes ConfirmPayment buy the chosen period; cost,
        // period and total are then recomputed from it.
        if (sender is not Border { Tag: CProductPrice p }) return;
        PriceAmount = p;
        UpdatePeriodSelection();
        pp_smoi_info_summ_info_value.Text = GetOrderSumString(SELECT_pp_smoi_info_use_bonuses.ChangeIndex);
        pp_smoi_info_period_value.Text = Main.GetDurationName(PriceAmount, Language);
        pp_smoi_total_value.Text = pp_smoi_info_summ_info_value.Text;
    }

    private void PeriodPill_MouseEnter(object sender, MouseEventArgs e)
    {
        // Skips the selected pill so hovering over it does not overwrite its selection background.
        if (sender is Border b && b.Tag is CProductPrice tag && tag.Id != PriceAmount.Id)
        {
            b.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
        }
    }

    private void PeriodPill_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b && b.Tag is CProductPrice tag && tag.Id != PriceAmount.Id)
        {
            b.Background = Brushes.Transparent;
        }
    }

    private void PaymentMethodList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Scrolls to the bottom only when the method list grows, for example when it expands, so
        // the confirm button stays in view.
        if (e.NewSize.Height > e.PreviousSize.Height)
            checkoutScrollViewer.ScrollToBottom();
    }

    private void PayButton_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
            b.Background = new SolidColorBrush(Color.FromRgb(42, 44, 48));
    }

    private void PayButton_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
            b.Background = new SolidColorBrush(Color.FromRgb(34, 36, 40));
    }

    /// <summary>
    /// Disables and dims both reseller controls and swaps the button label while a reseller
    /// purchase is running.
    /// </summary>
    private void SetResellerRedirectBusy(bool isBusy)
    {
        reseller_pay_btn.IsEnabled = !isBusy;
        reseller_icon_circle.IsEnabled = !isBusy;
        reseller_pay_btn.Opacity = isBusy ? 0.65 : 1;
        reseller_icon_circle.Opacity = isBusy ? 0.65 : 1;
        reseller_button_text.Text = isBusy
            ? Dictionary.GetValue("Пожалуйста, подождите...", Language)
            : Dictionary.GetValue("Перейти на сайт", Language);
    }

    private static string NormalizeExternalUrl(string url)
    {
        url = (url ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url)) return "";
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
            (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
            return parsed.ToString();
        return "https://" + url.TrimStart('/');
    }

    /// <summary>
    /// Opens the URL through the shell's default handler. It returns false for blank input or for
    /// any exception from Process.Start.
    /// </summary>
    private static bool TryOpenExternalUrl(string url)
    {
        var safe = NormalizeExternalUrl(url);
        if (string.IsNullOrWhiteSpace(safe)) return false;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = safe,
                UseShellExecute = true
            };
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The flag is set before awaiting and cleared in finally, so it is reset even when
    /// ConfirmPayment throws.
    /// </summary>
    private async void pp_smoi_confirm_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_confirmPaymentInFlight)
            return;
        _confirmPaymentInFlight = true;
        try
        {
            await ConfirmPayment();
        }
        catch (Exception)
        {
        }
        finally
        {
            _confirmPaymentInFlight = false;
        }
    }

    /// <summary>
    /// withoutSelect is true for the reseller button and icon, which skip hiding the checkout panel
    /// and, for reseller users with reseller products, show busy controls instead of the loader.
    /// </summary>
    private async Task ConfirmPayment(bool withoutSelect = false)
    {
        var isResellerRedirectFlow = User.FromReseller && Product.FromReseller && withoutSelect;
        if (!withoutSelect)
            await HideElementAsync(pp_selectmethod_otherinfo, 200);
        if (isResellerRedirectFlow)
            SetResellerRedirectBusy(true);
        else
            ShowElement(loader, 9, 200);
        try
        {
            var item = new CCartItem(PriceAmount.Id, 1);
            var useBonuses = SELECT_pp_smoi_info_use_bonuses.ChangeIndex != 0;
            CPaymentSystem system_p = null;
            // Reseller purchases send no payment system, so system_p stays null for Buy.
            if (User.FromReseller && Product.FromReseller)
            {
            }
            else
            {
                if (pp_smoi_info_method_value.SelectedItem == null)
                {
                    error_textblock_panel.Text = Dictionary.GetValue("Выберите способ оплаты", Language);
                    ShowOnlyThisBlock(error_panel);
                    return;
                }

                // Checks the Id against Payments, since Ids are indexes assigned in
                // SetPaymentInfo.
                var selectedId = (int)pp_smoi_info_method_value.SelectedItem.Id;
                if (selectedId < 0 || selectedId >= Payments.Count)
                {
                    error_textblock_panel.Text = Dictionary.GetValue("Способ оплаты недоступен", Language);
                    ShowOnlyThisBlock(error_panel);
                    return;
                }

                var systemName = Payments[selectedId];
                // Matches either language name, so it works whichever list was shown; if names
                // repeat, the first system wins.
                system_p = PaymentSystems.FirstOrDefault(x => x.name_en == systemName || x.name == systemName);
                if (system_p == null)
                {
                    error_textblock_panel.Text = Dictionary.GetValue("Способ оплаты недоступен", Language);
                    ShowOnlyThisBlock(error_panel);
                    return;
                }
            }

            // Buys one unit of the current PriceAmount; useBonuses comes from the selector, not
            // from the displayed sum.
            var tr_buy = await Api.Buy(item, useBonuses, system_p);
            if (!tr_buy.Success)
            {
                error_textblock_panel.Text = MapPaymentError(tr_buy.ErrorText);
                ShowOnlyThisBlock(error_panel);
                return;
            }

            var buy_r = tr_buy.BuyResult;
            // A paid reseller purchase with a URL opens that URL and closes the window. Result is
            // set first, so it stays PendingReseller even when opening fails and the error panel
            // is shown.
            if (User.FromReseller && Product.FromReseller && !buy_r.IsFree && !string.IsNullOrEmpty(buy_r.PaymentUrl))
            {
                Result = PaymentResult.PendingReseller;
                if (TryOpenExternalUrl(buy_r.PaymentUrl))
                {
                    Close();
                    return;
                }
                error_textblock_panel.Text = Dictionary.GetValue(
                    "Не удалось открыть сайт продавца", Language);
                ShowOnlyThisBlock(error_panel);
                return;
            }

            // A paid reseller purchase without a URL cannot continue, so the error panel is shown.
            if (User.FromReseller && Product.FromReseller && !buy_r.IsFree)
            {
                error_textblock_panel.Text = Dictionary.GetValue(
                    "Не удалось получить ссылку продавца", Language);
                ShowOnlyThisBlock(error_panel);
                return;
            }

            if (buy_r.IsFree)
            {
                Result = PaymentResult.CompletedFree;
                ShowElement(message_order_status, 10, 200);
            }
            else if (buy_r.PaymentUrl.StartsWith("https"))
            {
                Result = PaymentResult.PendingExternal;
                ShowElement(message_order_status_payment, 10, 200);
                PaymentUrl = NormalizeExternalUrl(buy_r.PaymentUrl);
            }
            else
            {
                Result = PaymentResult.PendingReseller;
                ShowElement(message_order_succes_reseller, 10, 200);
                reseller_payment_data.Text = buy_r.PaymentUrl;
            }
        }
        catch (Exception ex)
        {
            // Shows the raw exception message, falling back to the translated unknown-error text
            // when the message is empty.
            error_textblock_panel.Text = !string.IsNullOrEmpty(ex.Message)
                ? ex.Message
                : Dictionary.GetValue("Неизвестная ошибка", Language);
            ShowOnlyThisBlock(error_panel);
        }
        finally
        {
            // Runs after every early return too, so the busy state or the loader is always
            // cleared.
            if (isResellerRedirectFlow)
                SetResellerRedirectBusy(false);
            else
                HideElement(loader, 200);
        }
    }

    private void message_order_status_payment_open_url_PreviewMouseLeftButtonDown(object sender,
        MouseButtonEventArgs e)
    {
        if (!string.IsNullOrEmpty(PaymentUrl))
        {
            TryOpenExternalUrl(PaymentUrl);
        }
    }

    /// <summary>
    /// Disables the selector while the amount fades out over 150 ms and back in over 200 ms at
    /// z-index 150, so overlapping toggles cannot interleave.
    /// </summary>
    private async void SELECT_pp_smoi_info_use_bonuses_ChangeIndexEvent(int index)
    {
        try
        {
            SELECT_pp_smoi_info_use_bonuses.IsEnabled = false;
            await HideElementAsync(pp_smoi_info_summ_info_value, 150);
            pp_smoi_info_summ_info_value.Text = GetOrderSumString(index);
            pp_smoi_total_value.Text = pp_smoi_info_summ_info_value.Text;
            await ShowElementAsync(pp_smoi_info_summ_info_value, 150, 200);
            SELECT_pp_smoi_info_use_bonuses.IsEnabled = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Subtracts the whole balance when bonuses are used and clamps at zero. For example, Amount
    /// 500 with Balance 200 gives 300; with Balance 800 it gives 0.
    /// </summary>
    private double GetOrderSum(bool useBonuses)
    {
        double num = 0;
        num += PriceAmount.Amount;
        if (useBonuses)
            num -= User.Balance;
        return Math.Max(num, 0);
    }

    private string GetOrderSumString(int index)
    {
        // Index 0 means no bonuses. A sum of zero or less shows the translated "free" text instead
        // of a number.
        var orderSum = GetOrderSum(index != 0);
        string str = "";
        if (orderSum > 0)
        {
            str = $"{orderSum} {PriceAmount.Currency}";
        }
        else
        {
            str = Dictionary.GetValue("Бесплатно", Language);
        }

        return str;
    }

    private void mes_ord_s_reseller_close_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private async void reseller_btn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_confirmPaymentInFlight)
            return;
        _confirmPaymentInFlight = true;
        try
        {
            // Same guard as the pay button, but calls ConfirmPayment with withoutSelect set to
            // true.
            await ConfirmPayment(true);
        }
        catch (Exception)
        {
        }
        finally
        {
            _confirmPaymentInFlight = false;
        }
    }

    private async void reseller_icon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_confirmPaymentInFlight)
            return;
        _confirmPaymentInFlight = true;
        try
        {
            await ConfirmPayment(true);
        }
        catch (Exception)
        {
        }
        finally
        {
            _confirmPaymentInFlight = false;
        }
    }

    private void reseller_icon_MouseEnter(object sender, MouseEventArgs e)
    {
        reseller_icon_circle.Background = new SolidColorBrush(Color.FromArgb(38, 252, 166, 63));
        reseller_icon_circle.BorderBrush = new SolidColorBrush(Color.FromArgb(89, 252, 166, 63));
    }

    private void reseller_icon_MouseLeave(object sender, MouseEventArgs e)
    {
        reseller_icon_circle.Background = new SolidColorBrush(Color.FromArgb(20, 252, 166, 63));
        reseller_icon_circle.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 252, 166, 63));
    }

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try
            {
                // DragMove throws InvalidOperationException if the left button is already up when
                // it runs; that case is ignored.
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
