/*
 * Shows a selectable list of servers, lets the user pick one and keeps re-checking servers that
 * are not yet available. Init rebuilds one CServerSelectorItem per entry in Servers, marks the one
 * stored in Settings as selected, starts a 10-second timer and triggers a first availability
 * round. Each timer tick and that first call go through CheckUpdates, which runs on the UI
 * dispatcher and starts a round only if some item is not Aviable. A click stores the chosen server
 * in Settings, saves it and raises ServerSelected, and unloading unsubscribes, stops and disposes
 * the timer.
 */
using Cls;
using Cls.Any;
using Cls.Api.Responses;
using Cls.Errors;
using Cls.Exceptions;
using static Cls.Dictionary;
using Launcher.components.PanelChanger;
using Launcher.components.PanelChanger.Enums;
using Launcher.components.PanelChanger.Models;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices.Marshalling;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Launcher.components.ServerSelector;

namespace Launcher.components
{
    /// <summary>
    /// Логика взаимодействия для CServerSelector.xaml
    /// </summary>
    public partial class CServerSelector : UserControl
    {
        public CServerSelector()
        {
            InitializeComponent();
            Loaded += CServerSelector_Loaded;
            Unloaded += CServerSelector_Unloaded;
        }

        public LogBox Pref { get; set; } = new("ru-tl-s.d Server-Selector");

        public List<CServerSelectorItem> ServerItems { get; set; } = [];

        /// <summary>
        /// Fixed set and order of the four servers shown; each entry becomes one item, added to the
        /// panel in this order.
        /// </summary>
        private List<EServer> Servers { get; set; } = [EServer.Global, EServer.China, EServer.GlobalMirror, EServer.ChinaMirror];

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, which is why CheckUpdates marshals its work
        /// back onto the UI dispatcher.
        /// </summary>
        private System.Timers.Timer CheckTimer { get; set; } = new();

        private async void CheckTimerTick(object sender, ElapsedEventArgs e)
        {
            await CheckUpdates();
        }

        private void CServerSelector_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void CServerSelector_Unloaded(object sender, RoutedEventArgs e)
        {
            // After this, a round still pending in CheckUpdates sees IsLoaded false and does not
            // restart the disposed timer.
            CheckTimer.Elapsed -= CheckTimerTick;
            CheckTimer.Stop();
            CheckTimer.Dispose();
        }

        public async Task<UResponse> Init()
        {
            // Init reports failure through the returned UResponse instead of throwing: a UExcept
            // passes on its own error, and any other exception is wrapped as EInit.Exception.
            LogBox _proc = Pref.CloneAs(Functions.GetMethodName());
            string _failinf = "Не удалось";


            try
            {
                // The list is hidden while it is rebuilt and faded back in over 200 ms at the end.
                items.Opacity = 0;

                // Clearing both the list and the panel keeps a repeated Init from duplicating
                // items.
                ServerItems = [];
                items.Children.Clear();

                EServer currentServer = Settings.Instance.Network;

                foreach (EServer server in Servers)
                {
                    CServerSelectorItem newServerObject = new(server);
                    newServerObject.PreviewMouseLeftButtonDown += SelectorItemClicked;
                    // Awaited before Run so the item's StatusChanger exists when Run calls
                    // ChangePanel.
                    await newServerObject.Init();

                    // The stored Network is honoured only once a server was picked, since
                    // IsSelectedServer is set in SelectorItemClicked; until then no item is
                    // marked.
                    if(Settings.Instance.IsSelectedServer == true)
                    {
                        if (server == currentServer)
                            newServerObject.IsSelected = true;
                    }

                    ServerItems.Add(newServerObject);
                    items.Children.Add(newServerObject);
                    // Not awaited, so the loop goes on while the item switches to its loading
                    // panel.
                    newServerObject.Run();
                }

                // Interval in milliseconds: one tick every 10 seconds.
                CheckTimer.Interval = 10000;
                CheckTimer.Elapsed += CheckTimerTick;
                CheckTimer.Start();

                var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
                };
                items.BeginAnimation(OpacityProperty, animation);

                // Fire-and-forget first round: every item starts in Loading, so this pings all
                // servers now instead of waiting 10 seconds for the first tick.
                _ = CheckUpdates();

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
        /// sender is always an item subscribed in Init, so the cast holds. Items in Loading are
        /// disabled and get no clicks.
        /// </summary>
        private void SelectorItemClicked(object sender, MouseButtonEventArgs e)
        {
            CServerSelectorItem selectorItem = (CServerSelectorItem)sender;
            EServer server = selectorItem.Server;

            // Single selection: every item is cleared before the clicked one is marked.
            foreach (var item in ServerItems)
                item.IsSelected = false;

            selectorItem.IsSelected = true;

            Settings.Instance.Network = server;
            Settings.Instance.IsSelectedServer = true;

            // Saving before ServerSelected is raised lets subscribers read the new server from
            // Settings.
            Settings.Instance.Save();

            ServerSelected?.Invoke();
        }
        public event Action ServerSelected;

        private async Task CheckUpdates()
        {
            await Dispatcher.Invoke(async () =>
            {
                // Any status other than Aviable, including Loading and AviableWithBigPing, starts
                // a round.
                bool hasUnaviable = ServerItems.Any(x => x.Status != EStatus.Aviable);

                if (hasUnaviable)
                {
                    // The timer pauses during the round so a 10-second tick cannot start a second
                    // round while pings are still pending. It restarts once every item has
                    // finished, unless the control was unloaded and the timer disposed meanwhile.
                    CheckTimer.Stop();
                    var taskList = new List<Task>();

                    foreach (CServerSelectorItem item in ServerItems)
                    {
                        // Items already Aviable return at once, so only the others are re-pinged,
                        // all in parallel.
                        taskList.Add(item.CheckUpdatesIfNotAviable());
                    }

                    await Task.WhenAll(taskList);
                    if (IsLoaded)
                        CheckTimer.Start();
                }
            });
        }
    }
}
