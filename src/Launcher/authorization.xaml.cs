/*
 * Runs the launcher's sign-in window, which has a login panel and a signup panel that cross-fade
 * through SwapGrid, plus a password-reset overlay, a toast notification and a full-window loader.
 * Login and Registration validate the trimmed inputs, hash the password with Cls.Any.Functions.Md5
 * and call CApi. On success they store the login and hash in Settings, copy the returned session
 * to this window and to the API, and hand over to StartMainWindow, which opens Main only after its
 * data loads. In both methods every failure path shows a Message and re-enables the button that
 * was disabled at the start. The interface language is kept in Settings and re-applied to every
 * label by SetTextsWithLanguage.
 */
using Cls;
using Cls.Api.Responses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static Cls.Dictionary;

namespace Launcher
{
    public partial class Authorization : Window
    {
        /// <summary>
        /// Layout size the window is designed for; ApplyScreenFitScaling compares the screen work
        /// area against these values to decide whether to shrink.
        /// </summary>
        private const double DesignWidth = 420d;
        private const double DesignHeight = 650d;

        /// <summary>
        /// Preset by SetSource; when it is non-empty, Registration sends it instead of whatever was
        /// typed in the referral field.
        /// </summary>
        private string? ReferralCode
        {
            get;
            set;
        } = null;

        /// <summary>
        /// Sent to the registration call as its decimal string, or as an empty string while it is
        /// still null.
        /// </summary>
        private int? RegistrSource = null;
        /// <summary>
        /// Becomes true once SetSource has removed the referral row. SwapGrid then moves the logo
        /// to a top margin of 66 instead of 52 when leaving the login panel.
        /// </summary>
        private bool HideRefCode = false;
        /// <summary>
        /// Re-entrancy guard for SwapGrid, so a click that arrives during a running cross-fade is
        /// ignored instead of starting a second transition.
        /// </summary>
        private bool Swap = false;
        /// <summary>
        /// Session returned by a successful login or registration, passed on to Main in
        /// StartMainWindow.
        /// </summary>
        private string Session = "";

        private CApi Api;

        /// <summary>
        /// The API instance is kept so that the same object, with its session set, can be handed to
        /// Main after sign-in.
        /// </summary>
        public Authorization(CApi api)
        {
            Api = api;
            InitializeComponent();
            if (NYDecorations.IsNewYear)
            {
                var blue = NYDecorations.BlueColor;
                logo_image.Source = ImageService.GetImageSourceFromResource("logo_ny.png");
            }
        }

        /// <summary>
        /// The setter saves Settings right away, so each language toggle is persisted without any
        /// separate save step.
        /// </summary>
        private ELang Language
        {
            get => Settings.Instance.Language;
            set
            {
                Settings.Instance.Language = value;
                Settings.Instance.Save();
            }
        }

        //
        // Animations
        //
        private void AnyLabels_MouseEnter(object sender, MouseEventArgs e)
        {
            // Starting from the current opacity lets a half-finished leave animation reverse
            // smoothly. 0.85 is the resting opacity restored on mouse leave.
            Label target = (Label)sender;

            var anim = new DoubleAnimation
            {
                From = target.Opacity,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };
            target.BeginAnimation(OpacityProperty, anim);
        }
        private void AnyLabels_MouseLeave(object sender, MouseEventArgs e)
        {
            var target = (Label)sender;

            var anim = new DoubleAnimation
            {
                From = target.Opacity,
                To = 0.85,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };
            target.BeginAnimation(OpacityProperty, anim);
        }
        private void close_application_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Shutdown();
        }
        private void hide_application_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Example: for a 1280×600 work area, fitW is about 3.05 and fitH is about 0.923, so scale
        /// is 0.923 and the window becomes about 388×600. A work area that already fits the design
        /// size returns early and leaves the XAML size as it is.
        /// </summary>
        private void ApplyScreenFitScaling()
        {
            // Only scale DOWN on smaller screens; never scale up beyond design size.
            var wa = SystemParameters.WorkArea;
            double fitW = wa.Width / DesignWidth;
            double fitH = wa.Height / DesignHeight;
            double scale = Math.Min(fitW, fitH);
            if (scale >= 1.0) return;
            // Floor at half size. For a 300 px tall work area the raw scale is about 0.46, which
            // is clamped to 0.5, giving a 210×325 window.
            scale = Math.Max(scale, 0.50);

            Width = DesignWidth * scale;
            Height = DesignHeight * scale;
            // The content keeps laying out at design size, and the transform shrinks it to match
            // the reduced window size.
            rootGrid.LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>
        /// The order matters: the window is sized and its texts are filled in before the fade-in
        /// starts. SwapGrid from signup to login then makes the login panel the visible, clickable
        /// one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyScreenFitScaling();
            SetTextsWithLanguage();
            var show = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };
            BeginAnimation(OpacityProperty, show);

            SwapGrid(signup_grid, login_grid);
            loader_honeycomb.StartAnimation();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            // After a successful sign-in, StartMainWindow shows Main before closing this window,
            // so the application keeps running. Closing without a Main window ends the
            // application.
            if (Application.Current.Windows.OfType<Main>().Any()) return;
            Application.Current.Shutdown();
        }
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // pressed by the time it runs; that case is swallowed.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        private void TopButton_MouseEnter(object sender, MouseEventArgs e)
        {
            var target = (Grid)sender;
            // Requires the Grid to contain at least one Rectangle, which serves as its hover
            // background; First throws otherwise.
            var background = target.Children.OfType<Rectangle>().First();

            var anim = new DoubleAnimation
            {
                From = background.Opacity,
                To = 0.05,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };
            background.BeginAnimation(OpacityProperty, anim);
        }
        private void TopButton_MouseLeave(object sender, MouseEventArgs e)
        {
            var target = (Grid)sender;
            var background = target.Children.OfType<Rectangle>().First();

            var anim = new DoubleAnimation
            {
                From = background.Opacity,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new PowerEase() { EasingMode = EasingMode.EaseInOut }
            };
            background.BeginAnimation(OpacityProperty, anim);
        }
        private void AccentButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Swaps the brush immediately with no animation; MouseLeave restores the darker base
            // colour.
            if (sender is Border b) b.Background = new SolidColorBrush(Color.FromRgb(42, 44, 48));
        }
        private void AccentButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b) b.Background = new SolidColorBrush(Color.FromRgb(34, 36, 40));
        }
        //
        // Login/Signup/Restore
        //
        private void su_signin_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SwapGrid(signup_grid, login_grid);
        }
        private void lg_signup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SwapGrid(login_grid, signup_grid);
        }
        private void lg_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a Border sender that reports the pointer over it triggers Login; any other
            // sender does nothing.
            if ((sender as Border)?.IsMouseOver == true) Login();
        }
        private void su_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as Border)?.IsMouseOver == true) Registration();
        }
        private void lg_forgotpassword_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hit testing is turned on before the fade-in so the overlay captures clicks straight
            // away; the close handlers turn it off again.
            resetpassword.IsHitTestVisible = true;
            ShowElement(resetpassword);
        }
        private void closemessage_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Grid grid) return;
            var background = grid.Children.OfType<Rectangle>().FirstOrDefault();
            if (background != null) ChangeOpacity(background, 0.1);
        }
        private void closemessage_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Grid grid) return;
            var background = grid.Children.OfType<Rectangle>().FirstOrDefault();
            if (background != null) ChangeOpacity(background, 0.0);
        }
        private void CloseX_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border b) b.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0x00, 0x46));
        }
        private void CloseX_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b) b.Background = new SolidColorBrush(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF));
        }
        private void closemessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // HideElement returns immediately, so hit testing is switched off on the next line
            // while the 200 ms fade is still running.
            HideElement(resetpassword);
            resetpassword.IsHitTestVisible = false;
        }
        /// <summary>
        /// Validates the email, asks the API to reset the password, and on success closes the
        /// overlay and shows a confirmation for 4 seconds. A failure result or any exception leaves
        /// the overlay open.
        /// </summary>
        async private void setemail_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as Border)?.IsMouseOver == false) return;
            try
            {
                var email_ = setemail_textbox.Text.Trim();
                if (email_ == "") { Message(Dictionary.GetValue("Укажите Email", Language), 2500); return; }
                if (email_.Contains('@') == false || email_.LastIndexOf('.') < email_.LastIndexOf('@')) { Message(Dictionary.GetValue("Неправильный формат Email", Language), 2500); return; }

                ResetPassword trychangemail_ = await Api.ResetPassword(email_);
                // The server's error text is shown as it was returned.
                if (!trychangemail_.Success) { Message(trychangemail_.ErrorText!, 2500); return; }

                HideElement(resetpassword);
                resetpassword.IsHitTestVisible = false;
                Message(Dictionary.GetValue("Временный пароль отправлен на указанную почту", Language), 4000);
                return;
            }
            catch (Exception) { Message(Dictionary.GetValue("Произошла ошибка", Language), 2500); }
        }

        /// <summary>
        /// async void, so callers do not wait for it. After the 200 ms fade the z-index drops to
        /// -1, putting the element behind its siblings once it is already invisible.
        /// </summary>
        public async void HideElement(UIElement element)
        {
            var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(200));
            var ease_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };
            var anim_ = new DoubleAnimation(0, dur_) { EasingFunction = ease_ };
            element.BeginAnimation(OpacityProperty, anim_);
            await Task.Delay(dur_.TimeSpan.Milliseconds);
            Panel.SetZIndex(element, -1);
        }
        /// <summary>
        /// The z-index is raised before the fade-in starts so the element is drawn above its
        /// siblings for the whole animation.
        /// </summary>
        public void ShowElement(UIElement element, int zIndex = 9)
        {
            Panel.SetZIndex(element, zIndex);
            var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(200));
            var ease_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };
            var anim_ = new DoubleAnimation(1, dur_) { EasingFunction = ease_ };
            element.BeginAnimation(OpacityProperty, anim_);
        }
        public void ChangeOpacity(UIElement element, double opacity)
        {
            var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(200));
            var ease_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };
            var anim_ = new DoubleAnimation(opacity, dur_) { EasingFunction = ease_ };
            element.BeginAnimation(OpacityProperty, anim_);
        }
        public async void Registration()
        {
            try
            {
                // Disabled first, and re-enabled on every validation or request failure. On
                // success the button stays disabled while this window closes.
                su_button.IsEnabled = false;
                var login = su_login.Text.Trim();
                var password = su_newpassword.Password.Trim();
                var password_confirmation = su_confirmpassword.Password.Trim();
                // A referral code preset by SetSource takes priority over the text field.
                var referralcode = !string.IsNullOrEmpty(ReferralCode) ? ReferralCode : su_referal.Text.Trim();
                string registrsource = RegistrSource.HasValue ? RegistrSource.Value.ToString() : string.Empty;

                // Only the first failing rule is reported. The login needs at least 3 characters
                // and the password at least 8 after trimming, so "ab" or "pass123" is rejected
                // before any request is sent.
                if (login == "") { Message(Dictionary.GetValue("Введите логин", Language), 2500); su_button.IsEnabled = true; return; }
                if (login.Length < 3) { Message(Dictionary.GetValue("Очень короткий логин", Language), 2500); su_button.IsEnabled = true; return; }
                if (password == "") { Message(Dictionary.GetValue("Введите пароль", Language), 2500); su_button.IsEnabled = true; return; }
                if (password.Length < 8) { Message(Dictionary.GetValue("Очень короткий пароль", Language), 2500); su_button.IsEnabled = true; return; }
                if (password_confirmation == "") { Message(Dictionary.GetValue("Повторно введите пароль", Language), 2500); su_button.IsEnabled = true; return; }
                if (password_confirmation != password) { Message(Dictionary.GetValue("Пароли не совпадают", Language), 2500); su_button.IsEnabled = true; return; }

                // Only the hash is sent and stored in Settings; the plain password is not kept
                // beyond this method.
                var password_hash = Cls.Any.Functions.Md5(password);
                ShowLoader();
                // Gives the loader's 200 ms fade-in time to finish before the request starts.
                await Task.Delay(300);
                Registration tryregistration = await Api.Registration(login, password_hash, referralcode, registrsource);
                if (tryregistration.Success)
                {
                    Settings.Instance.Login = login;
                    Settings.Instance.Password = password_hash;
                    Settings.Instance.Save();

                    Session = tryregistration.Session;
                    Api.Session = tryregistration.Session;

                    // The loader stays up during StartMainWindow, which closes this window on
                    // success or hides the loader itself on failure.
                    await StartMainWindow();
                }
                else
                {
                    HideLoader();
                    // Lets the loader fade out before the toast appears.
                    await Task.Delay(300);
                    Message(tryregistration.ErrorText!, 2500);
                    su_button.IsEnabled = true;
                }

                return;
            }
            catch (Exception) { HideLoader(); Message(Dictionary.GetValue("Произошла ошибка", Language), 2500); su_button.IsEnabled = true; }
        }
        public async void Login()
        {
            try
            {
                // Same flow as Registration but without length rules; lg_button stays disabled on
                // success.
                lg_button.IsEnabled = false;
                var login = lg_login.Text.Trim();
                var password = lg_password.Password.Trim();

                if (login == "") { Message(Dictionary.GetValue("Введите логин", Language), 2500); lg_button.IsEnabled = true; return; }
                if (password == "") { Message(Dictionary.GetValue("Введите пароль", Language), 2500); lg_button.IsEnabled = true; return; }

                var password_hash = Cls.Any.Functions.Md5(password);
                ShowLoader();
                await Task.Delay(300);
                Login trylogin = await Api.Login(login, Cls.Any.Functions.Md5(password));
                if (trylogin.Success)
                {
                    Settings.Instance.Login = login;
                    Settings.Instance.Password = password_hash;
                    Settings.Instance.Save();

                    Session = trylogin.Session;
                    Api.Session = trylogin.Session;

                    await StartMainWindow();
                }
                else
                {
                    HideLoader();
                    await Task.Delay(300);
                    Message(trylogin.ErrorText!, 2500);
                    lg_button.IsEnabled = true;
                }

                return;
            }
            catch (Exception) { HideLoader(); Message(Dictionary.GetValue("Произошла ошибка", Language), 2500); lg_button.IsEnabled = true; }
        }
        /// <summary>
        /// Cross-fades two panels. The `from` panel fades out over 300 ms, then loses hit testing
        /// and drops behind; the `to` panel is then raised, made clickable and faded in. The logo's
        /// margin animation runs for 600 ms, spanning both halves. The finally block clears Swap
        /// even if something throws.
        /// </summary>
        public async void SwapGrid(StackPanel from, StackPanel to)
        {
            if (Swap) return;
            Swap = true;

            try
            {
                var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(300));
                var durr_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(600));
                var power_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };

                var show_ = new DoubleAnimation(1, dur_) { EasingFunction = power_ };
                var hide_ = new DoubleAnimation(0, dur_) { EasingFunction = power_ };
                // Top margin of the logo: leaving the login panel gives 52, or 66 when the
                // referral row was removed; leaving the signup panel gives 75.
                var marg_ = new ThicknessAnimation(new Thickness(0, from.Name == nameof(login_grid) ? HideRefCode ? 66 : 52 : 75, 0, 0), durr_) { EasingFunction = power_ };

                // `from` stays on top while it fades so that `to` is not drawn over it before the
                // swap.
                Panel.SetZIndex(from, 9);
                Panel.SetZIndex(to, -9);

                logo_.BeginAnimation(MarginProperty, marg_);
                from.BeginAnimation(OpacityProperty, hide_);
                // Waits out the fade so the old panel stops catching clicks only once it is
                // invisible.
                await Task.Delay((int)dur_.TimeSpan.TotalMilliseconds);
                from.IsHitTestVisible = false;
                Panel.SetZIndex(from, -9);

                Panel.SetZIndex(to, 9);
                to.IsHitTestVisible = true;
                to.BeginAnimation(OpacityProperty, show_);
                await Task.Delay((int)dur_.TimeSpan.TotalMilliseconds);
            }
            finally
            {
                Swap = false;
            }
        }
        /// <summary>
        /// Fills every visible label of all three panels from Dictionary for the current Language.
        /// It runs at load and after each language toggle.
        /// </summary>
        private void SetTextsWithLanguage()
        {
            language_l.Content = Dictionary.GetValue("ChangeLanguage", Language);
            lg_login_placeholder.Text = Dictionary.GetValue("Логин", Language);
            lg_password_placeholder.Text = Dictionary.GetValue("Пароль", Language);
            lg_button_text.Text = Dictionary.GetValue("Войти", Language);
            lg_signup.Content = Dictionary.GetValue("Регистрация", Language);

            su_login_placeholder.Text = Dictionary.GetValue("Логин", Language);
            su_newpassword_placeholder.Text = Dictionary.GetValue("Новый пароль", Language);
            su_confirmpassword_placeholder.Text = Dictionary.GetValue("Подтверждение пароля", Language);
            su_referal_placeholder.Text = Dictionary.GetValue("Реферальный код", Language);
            su_button_text.Text = Dictionary.GetValue("Зарегистрироваться", Language);
            su_signin.Content = Dictionary.GetValue("Войти", Language);

            lg_forgotpassword.Content = Dictionary.GetValue("Забыли пароль?", Language);

            setemail.Text = Dictionary.GetValue("Введите email привязанный к аккаунту", Language);
            setemail_button_text.Text = Dictionary.GetValue("Отправить", Language);

            login_heading.Text = Dictionary.GetValue("Вход", Language);
            signup_heading.Text = Dictionary.GetValue("Регистрация", Language);
            already_have_account_run.Text = Dictionary.GetValue("Уже есть аккаунт? ", Language);
            resetpassword_heading.Text = Dictionary.GetValue("Восстановление пароля", Language);
        }
        async private void language_l_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(300));
                var power_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };
                var show_ = new DoubleAnimation(1, dur_) { EasingFunction = power_ };
                var hide_ = new DoubleAnimation(0, dur_) { EasingFunction = power_ };

                // The whole window fades out before the texts change, so the swap between
                // languages is not seen mid-way.
                BeginAnimation(OpacityProperty, hide_);
                await Task.Delay((int)dur_.TimeSpan.TotalMilliseconds);
                // Toggles between Ru and En; any other stored value switches to Ru.
                if (Language == ELang.Ru) { Language = ELang.En; }
                else { Language = ELang.Ru; }
                SetTextsWithLanguage();
                BeginAnimation(OpacityProperty, show_);

                return;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Runs on the dispatcher and only acts when the toast is fully hidden (opacity exactly 0),
        /// so a message that arrives while another is showing or fading is dropped. The delay
        /// counts from the start of the fade-in; for the default 2500, the toast is gone after
        /// about 2800 ms.
        /// </summary>
        public async void Message(string error, int delay = 2500)
        {
            await Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (notifation.Opacity == 0)
                {
                    notifationtext.Text = error;
                    Panel.SetZIndex(notifation, 99);

                    var anim_ = new DoubleAnimation(1, new System.Windows.Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = new PowerEase() };
                    notifation.BeginAnimation(OpacityProperty, anim_);
                    await Task.Delay(delay);

                    anim_ = new DoubleAnimation(0, new System.Windows.Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = new PowerEase() };
                    notifation.BeginAnimation(OpacityProperty, anim_);
                    await Task.Delay(300);
                    // Sent behind the other content once invisible, so the toast does not block
                    // clicks.
                    Panel.SetZIndex(notifation, -1);
                }
            }));
        }
        /// <summary>
        /// Clears the API's request list, builds Main with the session and waits for its data
        /// before anything is shown. If loading fails, this window stays open with both buttons
        /// re-enabled.
        /// </summary>
        async Task StartMainWindow()
        {
            try
            {
                Api.ClearRequestList();
                var main = new Main(Api);
                main.Session = Session;
                var tryload = await main.LoadDatas();
                if (!tryload)
                {
                    HideLoader();
                    Message(Dictionary.GetValue("Ошибка загрузки данных", Language), 2500);
                    su_button.IsEnabled = true;
                    lg_button.IsEnabled = true;
                    return;
                }

                var dur_ = new System.Windows.Duration(TimeSpan.FromMilliseconds(300));
                var power_ = new PowerEase() { EasingMode = EasingMode.EaseInOut };
                var hide_ = new DoubleAnimation(0, dur_) { EasingFunction = power_ };

                BeginAnimation(OpacityProperty, hide_);
                await Task.Delay((int)dur_.TimeSpan.TotalMilliseconds);
                // Main must be shown before Close: Close raises Window_Closed, which shuts the
                // application down unless a Main window already exists.
                main.Show();
                Close();
            }
            catch (Exception ex)
            {
                Log.Add($"Error in StartMainWindow: {ex.Message}", global::Cls.Enums.ELogType.Message);
                HideLoader();
                Message(Dictionary.GetValue("Ошибка загрузки данных", Language), 2500);
                su_button.IsEnabled = true;
                lg_button.IsEnabled = true;
            }
        }
        /// <summary>
        /// Called with a preset source and referral code. It removes the referral row from the
        /// signup panel outright, and HideRefCode changes the logo margin used by SwapGrid.
        /// </summary>
        public void SetSource(int registrsource, string referalcode)
        {
            RegistrSource = registrsource;
            ReferralCode = referalcode;
            HideRefCode = true;
            signup_grid.Children.Remove(su_referal_grid);
            signup_grid.Margin = new Thickness(0, 0, 0, 0);
        }

        /// <summary>
        /// Enter calls Login or Registration directly, without going through the button's IsEnabled
        /// state.
        /// </summary>
        private void lg_password_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { Login(); } }
        private void su_confirmpassword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { Registration(); } }
        /// <summary>
        /// Each placeholder is shown only while its field is empty; the focus handlers below
        /// override this while a field has focus.
        /// </summary>
        private void lg_login_TextChanged(object sender, TextChangedEventArgs e) => lg_login_placeholder.Visibility = string.IsNullOrEmpty(lg_login.Text) ? Visibility.Visible : Visibility.Collapsed;
        private void lg_password_PasswordChanged(object sender, RoutedEventArgs e) => lg_password_placeholder.Visibility = string.IsNullOrEmpty(lg_password.Password) ? Visibility.Visible : Visibility.Collapsed;
        private void su_login_TextChanged(object sender, TextChangedEventArgs e) => su_login_placeholder.Visibility = string.IsNullOrEmpty(su_login.Text) ? Visibility.Visible : Visibility.Collapsed;
        private void su_newpassword_PasswordChanged(object sender, RoutedEventArgs e) => su_newpassword_placeholder.Visibility = string.IsNullOrEmpty(su_newpassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        private void su_confirmpassword_PasswordChanged(object sender, RoutedEventArgs e) => su_confirmpassword_placeholder.Visibility = string.IsNullOrEmpty(su_confirmpassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        private void su_referal_TextChanged(object sender, TextChangedEventArgs e) => su_referal_placeholder.Visibility = string.IsNullOrEmpty(su_referal.Text) ? Visibility.Visible : Visibility.Collapsed;
        private void setemail_textbox_TextChanged(object sender, TextChangedEventArgs e) => setemail_textbox_placeholder.Visibility = string.IsNullOrEmpty(setemail_textbox.Text) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Hides the placeholder as soon as a mapped field gets focus, even if the field is empty.
        /// </summary>
        private void Input_GotFocus(object sender, RoutedEventArgs e)
        {
            var placeholder = FindPlaceholderFor(sender);
            if (placeholder != null) placeholder.Visibility = Visibility.Collapsed;
        }

        private void Input_LostFocus(object sender, RoutedEventArgs e)
        {
            var placeholder = FindPlaceholderFor(sender);
            if (placeholder == null) return;

            // A sender that is neither a TextBox nor a PasswordBox counts as empty.
            bool empty =
                sender is TextBox tb ? string.IsNullOrEmpty(tb.Text) :
                sender is PasswordBox pb ? string.IsNullOrEmpty(pb.Password) :
                true;

            placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps each input to its placeholder by reference; an unknown sender returns null, and
        /// both focus handlers then do nothing.
        /// </summary>
        private TextBlock? FindPlaceholderFor(object sender)
        {
            if (sender == lg_login) return lg_login_placeholder;
            if (sender == lg_password) return lg_password_placeholder;
            if (sender == su_login) return su_login_placeholder;
            if (sender == su_newpassword) return su_newpassword_placeholder;
            if (sender == su_confirmpassword) return su_confirmpassword_placeholder;
            if (sender == su_referal) return su_referal_placeholder;
            if (sender == setemail_textbox) return setemail_textbox_placeholder;
            return null;
        }

        // Parallax-ish corner highlights: opacity peaks when cursor is near the
        // respective corner, fading out toward the opposite corner.
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(this);
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Example at the 420×650 design size: the diagonal is about 773.9. With the cursor at
            // (0,0), dTL is 0, so cornerTL's opacity is 0.5 and cornerBR's is 0.08. At the centre,
            // both factors are about 0.5, giving an opacity of about 0.29.
            double diag = Math.Sqrt(w * w + h * h);

            // top-left corner proximity
            double dTL = Math.Sqrt(pos.X * pos.X + pos.Y * pos.Y);
            // Capping the ratio at 1 keeps the factor within 0 to 1, so each corner's opacity
            // stays between 0.08 and 0.5.
            double tlF = 1.0 - Math.Min(dTL / diag, 1.0);
            cornerTL.Opacity = 0.08 + tlF * 0.42;

            // bottom-right corner proximity
            double dBR = Math.Sqrt((w - pos.X) * (w - pos.X) + (h - pos.Y) * (h - pos.Y));
            double brF = 1.0 - Math.Min(dBR / diag, 1.0);
            cornerBR.Opacity = 0.08 + brF * 0.42;
        }

        private void loader_MouseLeave(object sender, MouseEventArgs e) { }

        /// <summary>
        /// Makes the loader visible, restarts the honeycomb animation and fades the loader in.
        /// </summary>
        private void ShowLoader()
        {
            loader.Visibility = Visibility.Visible;
            Panel.SetZIndex(loader, 999);
            loader_honeycomb.StartAnimation();
            ShowElement(loader, 9);
        }

        /// <summary>
        /// Waits for the 200 ms fade before stopping the honeycomb timer and hiding the loader, so
        /// it does not disappear abruptly.
        /// </summary>
        private async void HideLoader()
        {
            HideElement(loader);
            await Task.Delay(200);
            loader_honeycomb.StopAnimation();
            loader.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Ctrl+Shift+R switches the network setting to Global and restarts the application. A
        /// preview handler is used so the shortcut also fires while a text box has focus.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && e.Key == Key.R)
                {
                    // If the setting is already Global, nothing is saved and no restart happens.
                    if (Settings.Instance.Network == EServer.Global) return;

                    Settings.Instance.Network = EServer.Global;
                    Settings.Instance.Save();
                    Message($"Network changed to {Settings.Instance.Network}", 2500);
                    await Task.Delay(1000);
                    HideElement(this);
                    await Task.Delay(300);
                    // A false result from RestartApp leaves this window running but faded out by
                    // HideElement.
                    if (!((App)Application.Current).RestartApp()) Message(Dictionary.GetValue("Ошибка перезагрузки приложения", Language), 2500);
                }
            }
            catch (Exception) { }
        }
    }
}
