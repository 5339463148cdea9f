/*
 * Shows a message block with a header, a body, an optional checkbox and a row of buttons, then
 * reports how it was dismissed. Callers construct it with MessageBlockSettings, call Compile to
 * build the visuals, then call Show to fade it in. Show also starts a 200 ms timer that counts
 * down delayed buttons kept in DelayDatas, a list that a semaphore shares between timer ticks and
 * Dispose. A button click, the default close button or a call to Close fades the block out and
 * raises Closing and then Closed, and _closed lets only the first of these run. Important mode,
 * set by IsWarningMode or by the header text, swaps in a different button style and layout.
 */
using Cls;
using Cls.Enums;
using MdXaml;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Timer = System.Timers.Timer;
using UserControl = System.Windows.Controls.UserControl;
namespace Launcher.components
{
    /// <summary>
    /// Логика взаимодействия для CMessageBlock.xaml
    /// </summary>
    public partial class CMessageBlock : UserControl
    {
        /// <summary>
        /// Closing fires before the fade-out and Closed after it. Both get null as the result when
        /// Close is called directly, and otherwise the MessageBlockResult built by
        /// SendResultAndClose. Handlers return Task, but the invocations here do not await them.
        /// </summary>
        public event ClosedDelegate? Closed;
        public event ClosedDelegate? Closing;

        public delegate Task ClosedDelegate(CMessageBlock sender, MessageBlockResult result);
        /// <summary>
        /// Static, so one subscriber list serves every CMessageBlock. It receives the
        /// DontShowAgainId when a block closes through a button with its checkbox checked.
        /// </summary>
        public static event SaveDontShowAgainMarkDelegate? SaveDontShowAgainMark;
        public delegate void SaveDontShowAgainMarkDelegate(CMessageBlock sender, string id); 

        /// <summary>
        /// Set by whichever of Close or SendResultAndClose runs first, so the close sequence and
        /// its events happen at most once per block.
        /// </summary>
        private bool _closed = false;
        /// <summary>
        /// Set only after Show's fade-in completes; any later Show returns immediately.
        /// </summary>
        private bool _showed = false;

        private Dictionary.ELang Language { get; set; }
        private MessageBlockSettings Settings { get; set; }
        /// <summary>
        /// Buttons still counting down. Compile fills it, the timer trims it and Dispose clears it,
        /// each time under DelayDataSlim.
        /// </summary>
        private List<DelayButtonData> DelayDatas { get; set; } = new List<DelayButtonData>();
        /// <summary>
        /// A count of one serializes timer ticks with each other and with Dispose, since
        /// System.Timers.Timer raises Elapsed on thread-pool threads.
        /// </summary>
        private SemaphoreSlim DelayDataSlim { get; set; } = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Show starts it only when DelayDatas is non-empty. It stops itself when the last delay
        /// runs out and is disposed on close.
        /// </summary>
        private Timer DelaysTimer { get; set; } = new Timer();

        public CMessageBlock(MessageBlockSettings settings, Dictionary.ELang language)
        {
            InitializeComponent();

            // Compile reads the DontShowAgain label through Dictionary.GetValue, so the dictionary
            // is loaded here first.
            Dictionary.Load();

            Language = language;
            Settings = settings;
        }

        /// <summary>
        /// Builds the visuals from Settings and must run before Show, because Show only starts the
        /// countdown when Compile has queued delayed buttons. Children are only ever added to
        /// buttons_panel here, never cleared.
        /// </summary>
        public void Compile()
        {
            // Important mode comes from IsWarningMode or from a header containing either marker
            // word. It changes the icon, the header layout, the text color and the whole button
            // style below.
            bool isImportantMode = Settings.IsWarningMode || ((Settings.Header?.Contains("Важно") ?? false) || Settings.Header?.Contains("Important") == true);

            if (isImportantMode)
            {
                warningIcon.Visibility = Visibility.Visible;
                TextOptions.SetTextFormattingMode(contentPanel, TextFormattingMode.Ideal);
            }

            if (!string.IsNullOrWhiteSpace(Settings.Header))
            {
                header.Text = Settings.Header;
                header.Visibility = Visibility.Visible;

                if (isImportantMode)
                {
                    header.HorizontalAlignment = HorizontalAlignment.Center;
                    header.TextAlignment = TextAlignment.Center;
                    header.FontSize = 20;
                    header.Margin = new Thickness(0, 0, 0, 24);
                }
            }

            defaultCloseButton.Visibility = Settings.UseDefaultCloseButton ? Visibility.Visible : Visibility.Collapsed;

            // Content has priority over Message
            if (Settings.Content != null)
            {
                // When Content is set, the framed border is flattened so the caller's element
                // shows bare, and Message and SetMessageAsMarkdown are ignored.
                plainTextContentBorder.Background = Brushes.Transparent;
                plainTextContentBorder.BorderThickness = new Thickness(0);
                plainTextContentBorder.Padding = new Thickness(0);

                // Content is placed only if the border's child is a ScrollViewer. MaxHeight 420
                // makes taller content scroll instead of growing the block.
                if (plainTextContentBorder.Child is ScrollViewer scrollViewer)
                {
                    scrollViewer.MaxHeight = 420;
                    scrollViewer.Content = Settings.Content;
                }
                plainTextContentBorder.Visibility = Visibility.Visible;
            }
            else
            {
                // Markdown uses its own scroll viewer and leaves plainTextContentBorder hidden;
                // plain text goes into the text box inside that border.
                if (Settings.SetMessageAsMarkdown)
                {
                    message_scrollviewer.Visibility = Visibility.Visible;
                    message_markdown.MarkdownStyle = MarkdownStyle.SasabuneStandard;
                    message_markdown.Markdown = Settings.Message;
                }
                else
                {
                    message_textBox.Text = Settings.Message;
                    plainTextContentBorder.Visibility = Visibility.Visible;
                    if (isImportantMode)
                    {
                        message_textBox.Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
                        message_textBox.FontSize = 14;
                        message_textBox.LineHeight = 22.4;
                    }
                }
            }

            if (Settings.CheckBox != null)
            {
                // For DontShowAgain the label is the dictionary entry for Language, and
                // CheckBox.Text is ignored. None and Any show the caller's Text.
                checkbox.Text = Settings.CheckBox.CheckBoxType switch
                {
                    ECheckBoxType.DontShowAgain => Dictionary.GetValue("Больше не показывать", Language),
                    _ => Settings.CheckBox.Text
                };
                checkbox.Visibility = Visibility.Visible;
            }

            // n is the button's index. It decides the right margin (12 px after every button but
            // the last) and the fallback primary button.
            int n = 0;
            foreach (var buttonSettings in Settings.Buttons)
            {
                // A null or zero Delay means the button starts enabled and shows its plain text.
                var delayed = buttonSettings.Delay != null && buttonSettings.Delay != TimeSpan.Zero;
                var delay = delayed ? buttonSettings.Delay!.Value : TimeSpan.Zero;
                // With no button marked IsPrimary, the last one becomes primary. For three
                // unmarked buttons, only n == 2 gets the orange text and border.
                var isPrimary = buttonSettings.IsPrimary || (!Settings.Buttons.Any(b => b.IsPrimary) && n == Settings.Buttons.Count - 1);

                // A delayed button's text carries the rounded seconds, so a 3 s delay starts as
                // "Text (3)", and the button stays disabled until the timer re-enables it. In
                // important mode this CNButton is never added to the panel.
                var button = new CNButton()
                {
                    Text = delayed ? $"{buttonSettings.Text} ({Math.Round(delay.TotalSeconds)})" : buttonSettings.Text,
                    Margin = new Thickness(0, 0, n < Settings.Buttons.Count - 1 ? 12 : 0, 0),
                    Foreground = isPrimary
                        ? new SolidColorBrush(Color.FromRgb(0xFC, 0xA6, 0x3F))
                        : new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                    BorderRadius = 10,
                    IsEnabled = !delayed,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Warning mode - создаём специальную кнопку с warning-стилем
                if (isImportantMode)
                {
                    // The hover handlers below capture textColor and hoverTextColor to highlight
                    // the label and then restore it.
                    var textColor = isPrimary 
                        ? Color.FromRgb(0xFC, 0xA6, 0x3F) 
                        : Color.FromRgb(0xDD, 0xDD, 0xDD);
                    var hoverTextColor = isPrimary 
                        ? Color.FromRgb(0xFF, 0xBF, 0x6A) 
                        : Colors.White;
                    
                    // Создаём кастомную кнопку-border (как в CNButton, но без parent-контейнера)
                    var warningBtn = new Border()
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0x22, 0x24, 0x28)),
                        BorderBrush = isPrimary 
                            ? new SolidColorBrush(Color.FromArgb(77, 252, 166, 63)) 
                            : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                        BorderThickness = new Thickness(3, 1, 1, 1),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(24, 14, 24, 14),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ClipToBounds = true,
                        HorizontalAlignment = Settings.Buttons.Count == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 0, n < Settings.Buttons.Count - 1 ? 12 : 0, 0)
                    };
                    
                    // The font comes from the AppFont application resource; FindResource throws if
                    // that key cannot be found.
                    var warningBtnText = new TextBlock()
                    {
                        Text = buttonSettings.Text,
                        Foreground = new SolidColorBrush(textColor),
                        FontSize = 15,
                        FontWeight = isPrimary ? FontWeights.Bold : FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontFamily = (FontFamily)System.Windows.Application.Current.FindResource("AppFont")
                    };
                    
                    warningBtn.Child = warningBtnText;

                    // The unplaced CNButton holds the countdown text and enabled state, which the
                    // delay timer updates; the warning button shows them.
                    warningBtn.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(IsEnabled)) { Source = button });
                    warningBtnText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CNButton.Text)) { Source = button });
                    // A disabled WPF element receives no mouse input, so the Border's click
                    // handler cannot fire before the countdown re-enables the hidden CNButton.
                    if (delayed)
                    {
                        DelayDatas.Add(new DelayButtonData(buttonSettings, button, delay));
                    }
                    
                    // Hover-эффект (цвет фона и текста)
                    warningBtn.MouseEnter += (s, e) =>
                    {
                        warningBtn.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2C, 0x30));
                        warningBtnText.Foreground = new SolidColorBrush(hoverTextColor);
                    };
                    
                    warningBtn.MouseLeave += (s, e) =>
                    {
                        warningBtn.Background = new SolidColorBrush(Color.FromRgb(0x22, 0x24, 0x28));
                        warningBtnText.Foreground = new SolidColorBrush(textColor);
                    };
                    
                    // Добавляем обработчик клика
                    warningBtn.PreviewMouseLeftButtonDown += buttonSettings.ButtonType switch
                    {
                        EButtonType.CloseBox => CloseWithAction(buttonSettings),
                        _ => async (sender, e) =>
                        {
                            // The action runs before the block closes. The hidden CNButton, not
                            // the Border, becomes the result's Sender.
                            buttonSettings.ClickAction?.Invoke();
                            await SendResultAndClose(button);
                        }
                    };
                    
                    // Если кнопок 1 - меняем ориентацию панели
                    if (Settings.Buttons.Count == 1)
                    {
                        // A single button stacks vertically and is centered by the
                        // HorizontalAlignment set on the Border above.
                        buttons_panel.Orientation = Orientation.Vertical;
                    }
                    
                    // The child is added through the application dispatcher, the thread that owns
                    // buttons_panel.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => buttons_panel.Children.Add(warningBtn));
                    n++;
                }
                else
                {
                    // Outside important mode the CNButton itself is styled and shown. It gets the
                    // same dark background and left accent border as the warning Border, with bold
                    // text for the primary button.
                    button.Background = new SolidColorBrush(Color.FromRgb(0x22, 0x24, 0x28));
                    button.BorderThickness = new Thickness(3, 1, 1, 1);
                    button.BorderRadius = 12;

                    if (isPrimary)
                    {
                        button.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 252, 166, 63));
                        button.FontWeight = FontWeights.Bold;
                    }
                    else
                    {
                        button.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
                        button.FontWeight = FontWeights.SemiBold;
                    }

                    // Icon is assigned only when one is given; otherwise the CNButton's Icon is
                    // left untouched.
                    if (buttonSettings.Icon != null)
                    {
                        button.Icon = buttonSettings.Icon;
                    }

                    // CloseBox buttons run their ClickAction, if any, and close through
                    // ButtonCloseEvent; others run ClickAction first and then close with this
                    // button as Sender.
                    button.PreviewMouseLeftButtonDown += buttonSettings.ButtonType switch
                    {
                        EButtonType.CloseBox => CloseWithAction(buttonSettings),
                        _ => async (sender, e) =>
                        {
                            buttonSettings.ClickAction?.Invoke();
                            await SendResultAndClose(button);
                        }
                    };

                    System.Windows.Application.Current.Dispatcher.Invoke(() => buttons_panel.Children.Add(button));

                    // The delay entry is queued only after the button is on the panel. Show starts
                    // the timer only if at least one entry exists.
                    if (delayed)
                    {
                        DelayDatas.Add(new DelayButtonData(buttonSettings, button, delay));
                    }

                    n++;
                }
            }

            // SpreadButtons takes precedence over the equal-width layout. Both replace the panel's
            // children with a single grid, so they run only after every button has been added.
            if (Settings.SpreadButtons)
                Application.Current.Dispatcher.Invoke(SpreadButtonsApart);
            else if (isImportantMode && Settings.Buttons.Count > 1)
                Application.Current.Dispatcher.Invoke(ShareButtonsWidth);
        }

        /// <summary>
        /// Rebuilds a two-button row into a three-column grid: the first button goes left, the
        /// second right, and a star-sized middle column forms the gap. With any other child count
        /// the panel is left unchanged.
        /// </summary>
        private void SpreadButtonsApart()
        {
            if (buttons_panel.Children.Count != 2)
                return;

            if (buttons_panel.Children[0] is not FrameworkElement firstBtn)
                return;

            if (buttons_panel.Children[1] is not FrameworkElement secondBtn)
                return;

            // Children are cleared before reparenting, because a WPF element can have only one
            // logical parent.
            buttons_panel.Children.Clear();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            firstBtn.Margin = new Thickness(0);
            firstBtn.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(firstBtn, 0);

            secondBtn.Margin = new Thickness(0);
            secondBtn.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(secondBtn, 2);

            // An expanded button takes the free space, leaving a 12 px gap to the other one.
            for (var i = 0; i < 2; i++)
            {
                // Settings.Buttons[i] matches the i-th child because Compile adds one child per
                // setting, in order, and i * 2 maps it to column 0 or 2. If only the second
                // expands, the columns become Auto, 12, star. If both expand, columns 0 and 2 are
                // both star and split the width left after the 12 px gap equally.
                if (!Settings.Buttons[i].Expand)
                    continue;
                grid.ColumnDefinitions[1].Width = new GridLength(12);
                grid.ColumnDefinitions[i * 2].Width = new GridLength(1, GridUnitType.Star);
                (i == 0 ? firstBtn : secondBtn).HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            grid.Children.Add(firstBtn);
            grid.Children.Add(secondBtn);

            buttons_panel.Orientation = Orientation.Vertical;
            buttons_panel.Children.Add(grid);
        }

        /// <summary>
        /// Called only in important mode with more than one button. Each element gets an equal cell
        /// in a one-row UniformGrid, so with two buttons each cell takes half the width.
        /// </summary>
        private void ShareButtonsWidth()
        {
            // Для warning-режима делим кнопки поровну по ширине
            var buttons = buttons_panel.Children.OfType<FrameworkElement>().ToList();
            // The panel is cleared first so each button can be moved into the grid.
            buttons_panel.Children.Clear();
            
            // Создаём UniformGrid для равномерного распределения
            var uniformGrid = new System.Windows.Controls.Primitives.UniformGrid()
            {
                Rows = 1,
                Columns = buttons.Count
            };
            
            foreach (var btn in buttons)
            {
                uniformGrid.Children.Add(btn);
            }
            
            buttons_panel.Orientation = Orientation.Vertical;
            buttons_panel.Children.Add(uniformGrid);
        }

        /// <summary>
        /// Handles CloseBox clicks. Outside important mode the sender is a CNButton, so the result
        /// reports Button with that Sender. For an important-mode Border the cast gives null, so
        /// the result reports DefaultCloseButton. The returned task is not awaited.
        /// </summary>
        private void ButtonCloseEvent(object sender, MouseButtonEventArgs e)
        {
            var button = sender as CNButton;
            SendResultAndClose(button ?? null);
        }

        /// <summary>A CloseBox button runs its action, if it has one, before the block closes.</summary>
        private MouseButtonEventHandler CloseWithAction(Button buttonSettings)
        {
            // Without an action, the shared ButtonCloseEvent is returned as is. Otherwise a
            // wrapper runs the action first, and an exception from that action skips the close.
            if (buttonSettings.ClickAction == null)
                return ButtonCloseEvent;
            return (sender, e) =>
            {
                buttonSettings.ClickAction();
                ButtonCloseEvent(sender, e);
            };
        }

        /// <summary>
        /// Closes without a button choice. Closing and Closed receive a null result, the checkbox
        /// is not read and no DontShowAgain mark is saved. Being async void, it cannot be awaited
        /// for the fade-out.
        /// </summary>
        public async void Close()
        {
            if (_closed)
                return;
            _closed = true;

            // Closing runs before Dispose, so its handlers run before the fade-out starts.
            Closing?.Invoke(this, null);

            await Dispose();

            Closed?.Invoke(this, null);
        }

        /// <summary>
        /// The order is: clear pending delays under the semaphore so a running tick finishes first,
        /// then unhook and stop the timer, then fade to opacity 0. The timer is disposed even if
        /// Show never started it.
        /// </summary>
        private async Task Dispose()
        {
            try {
                await DelayDataSlim.WaitAsync();
                DelayDatas.Clear();
            }
            finally {
                DelayDataSlim.Release();
            }
            DelaysTimer.Elapsed -= DelaysTimer_Elapsed;
            DelaysTimer.Stop();
            DelaysTimer.Dispose();

            await ChangeOpacity(this, 0);
        }

        /// <summary>
        /// A null button stands for the default close button. CheckBoxChecked stays null when no
        /// checkbox is configured.
        /// </summary>
        private async Task SendResultAndClose(CNButton button)
        {
            if (_closed)
                return;
            _closed = true;

            var result = new MessageBlockResult(button == null ? ECloseReason.DefaultCloseButton : ECloseReason.Button)
            {
                CheckBoxChecked = Settings.CheckBox == null ? null : checkbox.Checked,
                Sender = button
            };

            // Closing gets the result before the DontShowAgain mark is saved and before the fade.
            Closing?.Invoke(this, result);

            if (Settings.CheckBox != null)
            {
                // The mark is saved for any checked checkbox type that has a non-blank
                // DontShowAgainId, not only DontShowAgain. The null-forgiving invoke expects a
                // SaveDontShowAgainMark subscriber when this path runs.
                if (checkbox.Checked && !string.IsNullOrWhiteSpace(Settings.CheckBox.DontShowAgainId))
                {
                    SaveDontShowAgainMark!.Invoke(this, Settings.CheckBox.DontShowAgainId);
                }
            }

            await Dispose();

            Closed?.Invoke(this, result);
        }

        /// <summary>
        /// Fades in over 200 ms and then starts the countdown. If Compile has not run, DelayDatas
        /// is empty and no timer starts.
        /// </summary>
        public async Task Show()
        {
            if (_showed)
                return;

            await ChangeOpacity(this, 1);

            if (DelayDatas.Count > 0)
            {
                // The 200 ms interval matches the 200 ms subtracted on each tick, so Delay roughly
                // tracks the time elapsed since Show.
                DelaysTimer.Interval = 200;
                DelaysTimer.Elapsed += DelaysTimer_Elapsed;
                DelaysTimer.Start();
            }

            _showed = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so UI changes go through Dispatcher. For a 3 s delay,
        /// ticks leave 2.8, 2.6 and so on, and the labels show Math.Round of that, e.g. 2.8 gives 3
        /// and 0.6 gives 1. On the 13th tick 0.4 s remains, under 500 ms, so the button is
        /// re-enabled with its plain text about 2.6 s after Show.
        /// </summary>
        private async void DelaysTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                // The semaphore keeps overlapping ticks and Dispose from touching DelayDatas at
                // the same time.
                await DelayDataSlim.WaitAsync();
                
                // Обновляем список и проверяем нужно ли удалять кнопки
                var removeList = new List<DelayButtonData>();
                
                // Expired entries are gathered in removeList because DelayDatas cannot change
                // while it is being enumerated.
                foreach (var buttonDelayData in DelayDatas)
                {
                    buttonDelayData.Delay -= TimeSpan.FromMilliseconds(200);

                    // Entries at or above 500 ms are only relabeled, and that UI update is
                    // awaited. The re-enable below is queued without waiting.
                    if (buttonDelayData.Delay.TotalMilliseconds >= 500)
                    {
                        await Dispatcher.BeginInvoke(() =>
                        {
                            buttonDelayData.ButtonComponent.SetValue(CNButton.TextProperty, 
                                $"{buttonDelayData.ButtonData.Text} ({Math.Round(buttonDelayData.Delay.TotalSeconds)})");
                        });
                    }
                    else
                    {
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            buttonDelayData.ButtonComponent.Text = buttonDelayData.ButtonData.Text;
                            buttonDelayData.ButtonComponent.IsEnabled = true;
                        });
                        
                        removeList.Add(buttonDelayData);
                    }
                }

                // Удаляем данные кнопок с истекшей задержкой
                while (removeList.Count > 0)
                {
                    // Drains removeList one entry at a time, removing each entry from DelayDatas.
                    var removeData = removeList.First();
                    DelayDatas.Remove(removeData);
                    removeList.Remove(removeData);
                }

                // Останавливаем таймер если не осталось кнопок с задержкой
                if (DelayDatas.Count == 0)
                {
                    // Stops ticking once no button is counting down; Dispose later unhooks and
                    // disposes the timer.
                    DelaysTimer.Stop();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed rather than escaping the async void handler.
                Log.Add($"DelaysTimer error: {ex.Message}", ELogType.Message);
            }
            finally
            {
                // Release runs even after an error, so the next tick and Dispose can still take
                // the semaphore.
                DelayDataSlim.Release();
            }
        }

        /// <summary>
        /// Only acts when the sender is a Grid. It tints that Grid's first Border and colors the
        /// stroke of its first Path.
        /// </summary>
        private void defaultCloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            var btn = sender as Grid;
            if (btn != null)
            {
                var inner = btn.Children.OfType<Border>().FirstOrDefault();
                if (inner != null)
                    inner.Background = new SolidColorBrush(Color.FromArgb(51, 255, 0, 70));
                var icon = btn.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
                if (icon != null)
                    icon.Stroke = new SolidColorBrush(Color.FromRgb(255, 51, 102));
            }
        }

        /// <summary>
        /// Restores the idle background and gray stroke on the same first Border and Path that
        /// MouseEnter tinted.
        /// </summary>
        private void defaultCloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            var btn = sender as Grid;
            if (btn != null)
            {
                var inner = btn.Children.OfType<Border>().FirstOrDefault();
                if (inner != null)
                    inner.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
                var icon = btn.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
                if (icon != null)
                    icon.Stroke = new SolidColorBrush(Color.FromRgb(128, 128, 128));
            }
        }

        /// <summary>
        /// The null button makes the result report DefaultCloseButton; the returned task is
        /// discarded.
        /// </summary>
        private void defaultCloseButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _ = SendResultAndClose(null);
        }

        /// <summary>
        /// Awaits only the scheduling of the animation on the dispatcher, then waits the same 200
        /// ms so callers resume once the fade has run. Having no From value, the animation starts
        /// from the element's current opacity.
        /// </summary>
        public async Task ChangeOpacity(UIElement element, double opacity)
        {
            var _animationDuration = new Duration(TimeSpan.FromMilliseconds(200));

            await Dispatcher.BeginInvoke(() =>
            {
                var power = new PowerEase()
                {
                    EasingMode = EasingMode.EaseInOut
                };

                var animation = new DoubleAnimation(opacity, _animationDuration)
                {
                    EasingFunction = power
                };

                element.BeginAnimation(UIElement.OpacityProperty, animation);
            });

            await Task.Delay(_animationDuration.TimeSpan);
        }

        /// <summary>
        /// Input for Compile. The constructor requires only Message, and Content, when set,
        /// replaces Message entirely. Buttons starts empty, so a block may be built with no buttons
        /// at all.
        /// </summary>
        public class MessageBlockSettings
        {
            public string? Header { get; set; }
            public string Message { get; set; }
            public bool SetMessageAsMarkdown { get; set; }
            public bool UseDefaultCloseButton { get; set; }
            public bool IsWarningMode { get; set; }
            public bool SpreadButtons { get; set; }
            public CheckBox? CheckBox { get; set; }
            public List<Button> Buttons { get; set; } = new List<Button>();
            public UIElement? Content { get; set; }

            public MessageBlockSettings(string message, string? header = null, bool setMessageAsMarkdown = false, bool useDefaultCloseButton = true, bool isWarningMode = false)
            {
                Header = header;
                Message = message;
                SetMessageAsMarkdown = setMessageAsMarkdown;
                UseDefaultCloseButton = useDefaultCloseButton;
                IsWarningMode = isWarningMode;
            }
        }

        /// <summary>
        /// Describes one button. The constructor forces ButtonType to CloseBox whenever onClick is
        /// null, so a button built as Any always has an action at creation.
        /// </summary>
        public class Button
        {
            public string Text { get; set; }
            public TimeSpan? Delay { get; set; }
            public Action? ClickAction { get; set; }
            public EButtonType ButtonType { get; set; }
            public string? Response { get; set; }
            public bool IsPrimary { get; set; }
            public ImageSource? Icon { get; set; }
            /// <summary>With SpreadButtons, the button stretches to fill its row.</summary>
            public bool Expand { get; set; }

            public Button(
                string text,
                EButtonType buttonType, 
                string? responseValue = null, 
                TimeSpan? delay = null, 
                Action? onClick = null,
                bool isPrimary = false,
                bool expand = false)
            {
                Text = text;
                Delay = delay;
                ButtonType = buttonType;
                ClickAction = onClick;
                Response = responseValue;
                IsPrimary = isPrimary;
                Expand = expand;

                if (ClickAction == null)
                {
                    ButtonType = EButtonType.CloseBox;
                }
            }
        }

        /// <summary>
        /// Passed to Closing and Closed after a button or the default close button. Sender is the
        /// CNButton behind the choice, or null for the default close button.
        /// </summary>
        public class MessageBlockResult
        {
            public ECloseReason Reason { get; set; }
            public bool? CheckBoxChecked { get; set; }
            public CNButton? Sender { get; set; }

            public MessageBlockResult(ECloseReason reason)
            {
                Reason = reason;
            }
        }

        /// <summary>
        /// Settings for the optional checkbox. DontShowAgain needs a non-blank dontShowAgainId and
        /// every other type needs non-blank text; otherwise the constructor throws.
        /// </summary>
        public class CheckBox
        {
            public string Text { get; set; }
            public string? DontShowAgainId { get; set; }
            public ECheckBoxType CheckBoxType { get; set; }

            public CheckBox(ECheckBoxType checkBoxType, string? text = null, string? dontShowAgainId = null) {
                // These nameof values only build the exception messages below.
                string s = nameof(checkBoxType);
                string s1 = nameof(dontShowAgainId);

                if (checkBoxType == ECheckBoxType.DontShowAgain && string.IsNullOrWhiteSpace(dontShowAgainId))
                    throw new Exception($"Для {s} = {ECheckBoxType.DontShowAgain} параметр {s1} является обязательным");

                string s2 = nameof(text);

                if (checkBoxType != ECheckBoxType.DontShowAgain && string.IsNullOrWhiteSpace(text))
                    throw new Exception($"Для {s} != {ECheckBoxType.DontShowAgain} параметр {s2} обязательный");

                // Text may stay null for DontShowAgain, because Compile takes that label from
                // Dictionary instead.
                Text = text;
                CheckBoxType = checkBoxType;
                DontShowAgainId = dontShowAgainId;
            }
        }

        /// <summary>
        /// Live countdown state: each timer tick reduces Delay in place. ButtonComponent is the
        /// CNButton whose Text and IsEnabled get updated; in important mode it is the hidden one
        /// bound to the Border.
        /// </summary>
        private class DelayButtonData
        {
            public Button ButtonData { get; set; }
            public CNButton ButtonComponent { get; set; }
            public TimeSpan Delay { get; set; }
            public DelayButtonData(Button button, CNButton buttonComponent, TimeSpan delay)
            {
                Delay = delay;
                ButtonData = button;
                ButtonComponent = buttonComponent;
            }
        }

        /// <summary>
        /// None falls through Compile's label switch just like Any and shows CheckBox.Text; only
        /// DontShowAgain is handled specially.
        /// </summary>
        public enum ECheckBoxType
        {
            None,
            DontShowAgain,
            Any
        }

        /// <summary>
        /// SendResultAndClose sets this from whether a CNButton was passed to it.
        /// </summary>
        public enum ECloseReason
        {
            DefaultCloseButton,
            Button
        }

        /// <summary>
        /// CloseBox buttons close through CloseWithAction. Any buttons run ClickAction and then
        /// close with their CNButton as Sender. Both kinds close the block.
        /// </summary>
        public enum EButtonType
        {
            CloseBox,
            Any
        }
    }
}
