/*
 * A single server tile: it shows the server's name and flag, its availability as one of four
 * status panels, the measured ping and a selected or hover highlight. Init builds a CPanelChanger
 * over the status panels, wiring its show and hide events to fade animations, and puts the tile
 * into Loading. CheckUpdatesIfNotAviable, driven by CServerSelector, skips an Aviable tile;
 * otherwise it shows Loading, waits a second, pings the server through CApi and switches to the
 * status that ping maps to, or to Unaviable on any error. The Status dependency property spins the
 * loading icon and disables the tile while loading.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Cls;
using Cls.Any;
using Cls.Enums;
using Cls.Errors;
using Cls.Exceptions;
using static Cls.Dictionary;
using Launcher.components.PanelChanger;
using Launcher.components.PanelChanger.Models;
using Launcher.components.ServerSelectorItem;

namespace Launcher.components
{
    /// <summary>
    /// Логика взаимодействия для CServerSelectorItem.xaml
    /// </summary>
    public partial class CServerSelectorItem : UserControl
    {
        private LogBox Pref { get; set; } = new("Server Selector Item");

        public CServerSelectorItem(EServer server)
        {
            // The registered default is true, so setting false here is a change: the callback
            // gives the tile a hand cursor and enables it.
            IsDisabled = false;

            Server = server;
            BaseUrl = CApi.GetBaseUrl(server);

            InitializeComponent();
            this.serverName.Text = CApi.GetServerName(server);
            this.flagImage.Source = GetServerFlagImage(server);
        }

        private string BaseUrl { get; set; }
        public EServer Server { get; set; }

        /// <summary>
        /// Setting Ping also writes its text: 42 shows "42ms", 12000 shows "&gt;9999ms", and 0 or a
        /// negative value clears the text.
        /// </summary>
        public long Ping
        {
            get => _ping;
            set
            {
                _ping = value;
                var pingStr = value > 0
                    ? (value >= PingTrueLimit ? $">{PingTrueLimit}ms" : $"{value}ms")
                    : "";
                pingValue.SetValue(TextBlock.TextProperty, pingStr);
            }
        }
        private long _ping = 0;
        /// <summary>
        /// Cap used both for the displayed text and for the status decision in
        /// CheckUpdatesIfNotAviable.
        /// </summary>
        private long PingTrueLimit { get; set; } = 9999;

        private CPanelChanger<EStatus> StatusChanger { get; set; }

        /// <summary>
        /// Maps the server to a flag in the Launcher assembly's img resources through a WPF pack
        /// URI; ChinaMirror reuses the China flag and any unlisted value falls back to the global
        /// flag.
        /// </summary>
        private static BitmapImage GetServerFlagImage(EServer server)
        {
            string filename = server switch
            {
                EServer.Global => "flag_global.png",
                EServer.China => "flag_cn.png",
                EServer.GlobalMirror => "flag_global_mirror.png",
                EServer.ChinaMirror => "flag_cn.png",
                _ => "flag_global.png",
            };
            return new BitmapImage(new Uri($"pack://application:,,,/Launcher;component/img/{filename}"));
        }
        /// <summary>
        /// Thresholds in ms: below 100 is Aviable, 100 to 149 AviableWithBigPing, 150 and above
        /// Unaviable; for example 120 gives AviableWithBigPing.
        /// </summary>
        private EStatus GetPingStatus(long ping)
        {
            if (ping < 100) return EStatus.Aviable;
            else if (ping < 150) return EStatus.AviableWithBigPing;
            else return EStatus.Unaviable;
        }

        /// <summary>
        /// Setting this restyles the tile at once; CServerSelector clears all items before marking
        /// one.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                ApplySelectedStyle(value);
            }
        }
        private bool _isSelected = false;

        /// <summary>
        /// Runs through Dispatcher.Invoke so the setter works off the UI thread. Selected means an
        /// orange border at 0.3 and an orange fill at 0.04; unselected means a white border at 0.04
        /// and fill at 0.02, the resting value the hover animation returns to.
        /// </summary>
        private void ApplySelectedStyle(bool selected)
        {
            Dispatcher.Invoke(() =>
            {
                if (selected)
                {
                    borderBrush.Color = Color.FromRgb(252, 166, 63);
                    borderBrush.Opacity = 0.3;
                    bgBrush.Color = Color.FromRgb(252, 166, 63);
                    bgBrush.Opacity = 0.04;
                    serverName.Foreground = new SolidColorBrush(Colors.White);
                }
                else
                {
                    borderBrush.Color = Colors.White;
                    borderBrush.Opacity = 0.04;
                    bgBrush.Color = Colors.White;
                    bgBrush.Opacity = 0.02;
                    serverName.Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221));
                }
            });
        }

        public bool IsDisabled
        {
            get => (bool)GetValue(IsDisabledProperty);
            set => SetValue(IsDisabledProperty, value);
        }
        /// <summary>
        /// A disabled WPF element gets no mouse input, so while IsDisabled is true the tile takes
        /// no clicks and no hover.
        /// </summary>
        public static readonly DependencyProperty IsDisabledProperty = DependencyProperty.Register(
            nameof(IsDisabled), typeof(bool), typeof(CServerSelectorItem), new PropertyMetadata(true, OnChangeIsDisabled));
        /// <summary>
        /// IsEnabled and the cursor follow the value: a no-entry cursor when disabled, a hand when
        /// enabled.
        /// </summary>
        private static void OnChangeIsDisabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (CServerSelectorItem)d;
            bool value = (bool)e.NewValue;

            if (value)
            {
                control.Cursor = Cursors.No;
                control.IsEnabled = false;
            }
            else
            {
                control.Cursor = Cursors.Hand;
                control.IsEnabled = true;
            }
        }

        public EStatus Status
        {
            get => (EStatus)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// Default None, so the first Loading set by Init is a change and starts the spinner; the
        /// callback runs only when the value actually changes, so setting Loading twice does not
        /// restart it.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            nameof(Status), typeof(EStatus), typeof(CServerSelectorItem), new PropertyMetadata(EStatus.None, OnChangeStatus));

        private static void OnChangeStatus(object sender, DependencyPropertyChangedEventArgs e)
        {
            var control = (CServerSelectorItem)sender;
            var value = (EStatus)e.NewValue;

            // Loading spins the loading element's RenderTransform angle from 360 to 0 once a
            // second, forever; the path needs that transform to expose Angle, as a RotateTransform
            // does. SnapshotAndReplace replaces a running spin rather than stacking a second one.
            if (value == EStatus.Loading)
            {
                control.Dispatcher.Invoke(() =>
                {
                    var storyboard = new Storyboard();

                    var animation = new DoubleAnimation
                    {
                        From = 360,
                        To = 0,
                        Duration = new Duration(TimeSpan.FromSeconds(1)),
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animation, control.loading);
                    Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.Angle"));

                    storyboard.Children.Add(animation);

                    storyboard.Begin(control.loading, HandoffBehavior.SnapshotAndReplace, true);

                    control.IsDisabled = true;
                });
            }
            else
            {
                // Every other status clears the angle animation on the transform and re-enables
                // the tile so it can be clicked.
                control.Dispatcher.Invoke(() =>
                {
                    control.loading.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);

                    control.IsDisabled = false;
                });
            }
        }

        #region ChangePanel
        /// <summary>
        /// Handler for StatusChanger.ShowElement: with animation the element is made visible first
        /// and then fades from its current opacity to 1 in 150 ms. With Pending the call waits for
        /// the fade's Completed event through the TaskCompletionSource; otherwise it returns once
        /// the fade has started.
        /// </summary>
        private async Task Changer_V2_ShowElement(UIElement element, bool UseAnimation, bool Pending)
        {
            if (UseAnimation)
            {
                var tcs = new TaskCompletionSource<object>();

                await Dispatcher.BeginInvoke(() =>
                {
                    element.Visibility = Visibility.Visible;

                    var storyboard = new Storyboard();
                    TimeSpan duration = TimeSpan.FromMilliseconds(150);

                    var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                    var animation = new DoubleAnimation(element.Opacity, 1, duration)
                    {
                        EasingFunction = easing
                    };

                    Storyboard.SetTarget(animation, element);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

                    storyboard.Children.Add(animation);

                    storyboard.Completed += (s, e) => tcs.SetResult(null);

                    FrameworkElement fe = (FrameworkElement)element;
                    storyboard.Begin(fe, HandoffBehavior.SnapshotAndReplace, true);
                });

                if (Pending)
                {
                    await tcs.Task;
                }
            }
            else
            {
                // Without animation the element snaps to full opacity.
                await Dispatcher.BeginInvoke(() =>
                {
                    element.Opacity = 1;
                    element.Visibility = Visibility.Visible;
                });
            }
        }
        /// <summary>
        /// Handler for StatusChanger.HideElement; it mirrors the show handler, fading from the
        /// current opacity to 0 in 150 ms and waiting for the end only when Pending.
        /// </summary>
        private async Task Changer_V2_HideElement(UIElement element, bool UseAnimation, bool Pending)
        {
            if (UseAnimation)
            {
                var tcs = new TaskCompletionSource<object>();

                await Dispatcher.InvokeAsync(() =>
                {
                    var storyboard = new Storyboard();
                    TimeSpan duration = TimeSpan.FromMilliseconds(150);

                    var easing = new PowerEase { EasingMode = EasingMode.EaseOut };
                    var animation = new DoubleAnimation(element.Opacity, 0, duration)
                    {
                        EasingFunction = easing
                    };

                    Storyboard.SetTarget(animation, element);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

                    storyboard.Children.Add(animation);

                    storyboard.Completed += (s, e) => tcs.SetResult(null);

                    FrameworkElement fe = (FrameworkElement)element;
                    storyboard.Begin(fe, HandoffBehavior.SnapshotAndReplace, true);
                });

                if (Pending)
                {
                    await tcs.Task;
                }
            }
            else
            {
                await Dispatcher.BeginInvoke(() => {
                    element.Opacity = 0;
                    element.Visibility = Visibility.Visible;
                });
            }
        }
        #endregion

        public async Task<UResponse> Init()
        {
            LogBox _proc = Pref.CloneAs(Functions.GetMethodName());
            string _failinf = "Не удалось";
            try
            {
                // The changer gets the statuses container and one entry per status, each mapped to
                // its named panel element.
                StatusChanger = new(statuses, new(4)
                {
                    new(EStatus.Loading, loading),
                    new(EStatus.Aviable, aviable),
                    new(EStatus.AviableWithBigPing, aviableWithBigPing),
                    new(EStatus.Unaviable, unaviable)
                }, null);
                StatusChanger.ShowElement += Changer_V2_ShowElement;
                StatusChanger.HideElement += Changer_V2_HideElement;
                // A failed changer init is rethrown as UExcept with its error nested, and the
                // catch below turns it into a failure response.
                var tryInitStatusChanger = await StatusChanger.Init();
                if (!tryInitStatusChanger.IsSuccess)
                    throw new UExcept(EInit.FailInitChanger, "Не удалось запустить", tryInitStatusChanger.Error);

                // Moving from None to Loading starts the spinner and disables the tile.
                Status = EStatus.Loading;

                return new UResponse { IsSuccess = true };
            }
            catch (UExcept ex)
            {
                Functions.Error(ex, _failinf, _proc);
                return new UResponse(ex.Error);
            }
            catch (Exception ex)
            {
                UError error = new(EInit.Exception, "Исключение: " + ex.Message);
                Functions.Error(ex, error, _failinf + ": исключение", _proc);
                return new UResponse(error);
            }
        }
        /// <summary>
        /// Needs Init to have created StatusChanger. Status is already Loading after Init, so the
        /// panel switch is what changes here.
        /// </summary>
        public async Task Run()
        {
            Status = EStatus.Loading;
            await StatusChanger.ChangePanel(EStatus.Loading);
        }

        public async Task CheckUpdatesIfNotAviable()
        {
            LogBox _proc = Pref.CloneAs(Functions.GetMethodName());
            string _failinf = "Не удалось выполнить проверку доступности";

            try
            {
                // An Aviable tile is left alone, so a timer round only re-pings servers that were
                // slow or failed.
                if (Status == EStatus.Aviable)
                {
                    Log.Add($"Статус {Status}. Обновление не требуется");
                    return;
                }

                // Loading disables the tile and starts the spinner; the matching panel switch is
                // queued on the dispatcher.
                Status = EStatus.Loading;
                await Dispatcher.BeginInvoke(async () => await StatusChanger.ChangePanel(Status));
                // Keeps the Loading panel up for at least a second before the ping.
                await Task.Delay(1000);

                // A failed ping result becomes a UExcept and ends in the Unaviable branch below.
                var tryGetUpdate = await CApi.ServerPing(Server);
                if (!tryGetUpdate.IsSuccess)
                {
                    throw new UExcept(ECheckUpdatesIfNotAviable.FailExecuteServerPing, "Не удалось выполнить проверку", tryGetUpdate.Error);
                }

                var pingValue = tryGetUpdate.Response.Ping;
                // A ping at or above PingTrueLimit (9999) counts as Unaviable, as does 500 through
                // GetPingStatus.
                var setStatus = pingValue >= PingTrueLimit ? EStatus.Unaviable : GetPingStatus(pingValue);

                await rx(setStatus, pingValue);
            }
            catch (UExcept ex)
            {
                // The error is wrapped as FailCheckAviability; the tile turns Unaviable with a
                // null ping, so the previous ping text stays.
                UError glerror = new(EServerSelectorItem.FailCheckAviability, _failinf, ex.Error);
                Functions.Error(ex, glerror, glerror.Message, _proc);

                await rx(EStatus.Unaviable, null);
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped twice, ECheckUpdatesIfNotAviable.Exception inside
                // FailCheckAviability, with the same Unaviable outcome.
                UError uerror = new(ECheckUpdatesIfNotAviable.Exception, "Исключение: " + ex.Message);
                UError glerror = new(EServerSelectorItem.FailCheckAviability, _failinf + ": исключение", uerror);
                Functions.Error(ex, glerror, glerror.Message, _proc);

                await rx(EStatus.Unaviable, null);
            }
        }

        #region rx
        /// <summary>
        /// Queues the panel switch on the dispatcher, then sets Status, which for any status but
        /// Loading stops the spinner and re-enables the tile; a null ping leaves Ping and its text
        /// unchanged.
        /// </summary>
        private async Task rx(EStatus status, long? ping)
        {
            await Dispatcher.BeginInvoke(async () => await StatusChanger.ChangePanel(status));

            Status = status;
            if(ping != null)
                Ping = ping.Value;
        }
        #endregion

        /// <summary>
        /// Hover brightens an enabled, unselected tile's fill from 0.02 to 0.03.
        /// </summary>
        private void globalPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            if(IsDisabled == false)
            {
                if (_isSelected == false)
                {
                    AnimateBgOpacity(0.03);
                }
            }
        }

        /// <summary>
        /// On leave, a selected tile's fill is set to 0.04 as in ApplySelectedStyle; any other tile
        /// animates back to 0.02.
        /// </summary>
        private void globalPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isSelected == true)
                bgBrush.Opacity = 0.04; // Оставляем выделенный цвет
            else
            {
                AnimateBgOpacity(0.02);
            }
        }

        /// <summary>
        /// Starts from the brush's current opacity so an interrupted hover fades smoothly instead
        /// of jumping; the new animation replaces any one running on the brush.
        /// </summary>
        private void AnimateBgOpacity(double targetOpacity)
        {
            var animation = new DoubleAnimation
            {
                From = bgBrush.Opacity,
                To = targetOpacity,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };

            bgBrush.BeginAnimation(SolidColorBrush.OpacityProperty, animation);
        }
    }
}
