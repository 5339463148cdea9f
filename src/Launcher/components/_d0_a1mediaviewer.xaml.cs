/*
 * Shows a list of product media items one at a time and provides playback controls for videos.
 * LoadMedia stores the list and calls SetMedia, which hides both the image panel and the video
 * panel, loads the selected item according to its Type string, and fades in the matching panel;
 * the next and back buttons wrap the index around the list. For a video, a DispatcherTimer ticking
 * every 300 ms redraws the progress bar and the time text, clicks and drags on the time panel
 * seek, and ChangeStatus swaps the play and pause icons and starts or pauses the player.
 * CanChangeMedia and CanChangeStatus act as busy flags, so a request made while an async
 * transition is running is dropped, not queued. Closing or unloading stops the timer and clears
 * the video source, and every volume change is saved to Settings.
 */
using Cls;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Launcher.components
{
    public partial class СMediaViewer : UserControl
    {
        /// <summary>
        /// Parameterless callback type used by CloseViewer.
        /// </summary>
        public delegate void OneTaskEvent();
        /// <summary>
        /// Raised at the start of CloseEventViewer, before the timer and player are torn down.
        /// </summary>
        public event OneTaskEvent? CloseViewer;
        /// <summary>
        /// Busy flag for media transitions. SetMedia clears it on entry and sets it again only
        /// after its awaits finish, and the next and back handlers ignore clicks while it is false.
        /// </summary>
        public bool CanChangeMedia = true;
        /// <summary>
        /// Flipped by an image click, but only after that click's 200 ms margin animation has been
        /// awaited.
        /// </summary>
        public bool FullScreenImage = false;
        /// <summary>
        /// Index into Media of the item on screen. The next and back handlers wrap it at both ends.
        /// </summary>
        public int ShowedIndex = 0;
        public List<CProductMedia> Media = new List<CProductMedia>();
        public static readonly PercentageConverter PercentConverter = new PercentageConverter();
        public static readonly VolumeToWidthValueConverter VolumeToWidthConverter = new VolumeToWidthValueConverter();
        /// <summary>
        /// Stoped maps to MediaElement.Pause, not Stop, so resuming continues from the current
        /// position.
        /// </summary>
        public enum EStatus
        {
            Played,
            Stoped
        }
        /// <summary>
        /// Assigned only at the end of ChangeStatus, after its 200 ms delay.
        /// </summary>
        public EStatus Status = EStatus.Stoped;
        /// <summary>
        /// Volume to restore when the speaker icon unmutes. It is seeded from Settings so that an
        /// unmute before any mute has a value to restore.
        /// </summary>
        private double _lastVolume = Settings.Instance.MediaVolume;

        /// <summary>
        /// Reset to false each time an image is loaded by SetMedia.
        /// </summary>
        public bool CanChangeImageFullScreenStatus = false;

        /// <summary>
        /// Recreated for every video SetMedia shows. It is null before the first video and again
        /// after close or unload.
        /// </summary>
        private DispatcherTimer Timer = null;
        /// <summary>
        /// True from a mouse press on the time panel until button-up or mouse-leave. While it is
        /// set, SetTimeLineAndTime stops redrawing, so the timer does not overwrite the scrub
        /// preview.
        /// </summary>
        private bool PresedTimeControl = false;
        /// <summary>
        /// Busy flag for ChangeStatus. A call made while a previous one is still in its 200 ms
        /// await returns without doing anything.
        /// </summary>
        public bool CanChangeStatus = true;
        public СMediaViewer()
        {
            InitializeComponent();
            // These are new brush instances because the hover handlers call BeginAnimation on this
            // exact brush. Alpha 102 is the same resting colour that the MouseLeave handlers
            // animate back to.
            backblockbutton_border.Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
            nextlockbutton_border.Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
            videoblock_video.Volume = Settings.Instance.MediaVolume;
            vc_volumeslider.Value = Settings.Instance.MediaVolume;
            Unloaded += СMediaViewer_Unloaded;
        }

        /// <summary>
        /// Performs the same teardown as CloseEventViewer without raising CloseViewer, so playback
        /// and timer ticks end when the control leaves the tree.
        /// </summary>
        private void СMediaViewer_Unloaded(object? sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
            videoblock_video.Stop();
            videoblock_video.Source = null;
        }

        /// <summary>
        /// An empty list is ignored and the previous Media is kept. CanChangeMedia is forced to
        /// true so that a new list loads even if an earlier transition had not finished.
        /// showedIndex is used unchecked as an index into medialist.
        /// </summary>
        public void LoadMedia(List<CProductMedia> medialist, int showedIndex = 0)
        {
            if (medialist.Count == 0) return;
            Media = medialist;
            CanChangeMedia = true;
            FirstShowElement(showedIndex);
        }

        /// <summary>
        /// Passes first=true so SetMedia snaps both panels hidden instead of animating from
        /// whatever state they were left in.
        /// </summary>
        private void FirstShowElement(int index)
        {
            ShowedIndex = index;
            SetMedia(true);
        }
        /// <summary>
        /// Hides the current panel, then shows Media[ShowedIndex]. Because it is async void,
        /// callers do not wait for it. CanChangeMedia guards the whole sequence, including the
        /// image download. Both the hide and show margins are 30,20,30,20, so the margin only
        /// visibly animates when an image was left full-screen with margin 0.
        /// </summary>
        private async void SetMedia(bool first = false)
        {
            if (!CanChangeMedia) return;
            CanChangeMedia = false;
            CProductMedia media = Media[ShowedIndex];

            if (!first)
            {
                Thickness imagenewthick = new Thickness(30, 20, 30, 20);
                // Animations only start for a panel that is not already at the hidden margin and
                // opacity, so an already hidden panel is left alone.
                if (imageblock.Margin != imagenewthick || imageblock.Opacity != 0)
                {
                    AnimationHelper.ChangeThickness(imageblock, imagenewthick);
                    AnimationHelper.ChangeOpacity(imageblock, 0);
                }

                Thickness videonewthick = new Thickness(30, 20, 30, 20);
                if (videoblock.Margin != videonewthick || videoblock.Opacity != 0)
                {
                    AnimationHelper.ChangeThickness(videoblock, videonewthick);
                    AnimationHelper.ChangeOpacity(videoblock, 0);
                    // The old clip is paused and its source cleared here so its audio does not
                    // keep playing under the fade. Stopping the timer ends progress updates for
                    // that clip.
                    videoblock_video.Pause();
                    videoblock_video.Source = null;
                    Timer?.Stop();
                }
                // Lets the 200 ms fade-out run before the panels are sent behind, and before the
                // next item replaces the content.
                await Task.Delay(200);
                if (!(Panel.GetZIndex(imageblock) == -1)) Panel.SetZIndex(imageblock, -1);
                if (!(Panel.GetZIndex(videoblock) == -1)) Panel.SetZIndex(videoblock, -1);
            }
            else
            {
                // On the first load, BeginAnimation(null) removes any running animation first;
                // otherwise the animated value would override the local Opacity and Margin
                // assigned below.
                Panel.SetZIndex(imageblock, -1);
                imageblock.BeginAnimation(OpacityProperty, null);
                imageblock.BeginAnimation(MarginProperty, null);
                imageblock.Opacity = 0;
                imageblock.Margin = new Thickness(30, 20, 30, 20);

                videoblock.BeginAnimation(OpacityProperty, null);
                videoblock.BeginAnimation(MarginProperty, null);
                Panel.SetZIndex(videoblock, -1);
                videoblock.Opacity = 0;
                videoblock.Margin = new Thickness(30, 20, 30, 20);
            }


            // Type is matched as an exact string. Any other value leaves both panels hidden and
            // only re-enables CanChangeMedia.
            if (media.Type == "img")
            {
                CanChangeImageFullScreenStatus = false;

                videoblock.Visibility = Visibility.Collapsed;
                imageblock.Visibility = Visibility.Visible;
                // Next and back stay locked while this load is awaited, because CanChangeMedia is
                // still false.
                imageblock_img.Source = await ImageService.GetImageSourceFromUrl(media.Url);
                Panel.SetZIndex(imageblock, 9);
                AnimationHelper.ChangeThickness(imageblock, new Thickness(30, 20, 30, 20));
                AnimationHelper.ChangeOpacity(imageblock, 1);
                await Task.Delay(200);
            }
            else if (media.Type == "video")
            {
                // The width animation is cleared and the width zeroed so the previous clip's
                // progress does not appear on the new one.
                vc_timeline.BeginAnimation(WidthProperty, null);
                vc_timeline.Width = 0;

                imageblock.Visibility = Visibility.Collapsed;
                videoblock.Visibility = Visibility.Visible;
                videoblock_video.Source = new Uri(media.Url);
                // Takes the volume from the slider, which reflects any mute applied since the
                // constructor read Settings.
                videoblock_video.Volume = vc_volumeslider.Value;
                // The old timer is unsubscribed before it is replaced, so it cannot keep calling
                // Timer_Tick. The new timer is not started here; ChangeStatus(Played) and
                // MediaOpened start it.
                if (Timer != null)
                {
                    Timer.Stop();
                    Timer.Tick -= Timer_Tick;
                }

                Timer = new DispatcherTimer();
                Timer.Interval = TimeSpan.FromMilliseconds(300);
                Timer.Tick += Timer_Tick;
                // Starts playback. If an earlier ChangeStatus is still awaiting, this call is
                // dropped by CanChangeStatus.
                ChangeStatus(EStatus.Played);

                Panel.SetZIndex(videoblock, 9);
                AnimationHelper.ChangeThickness(videoblock, new Thickness(30, 20, 30, 20));
                AnimationHelper.ChangeOpacity(videoblock, 1);
                await Task.Delay(200);
            }
            CanChangeMedia = true;
        }
        /// <summary>
        /// Progress width is position ÷ duration × panel width. For example, 30 s into 120 s on a
        /// 400 px panel gives 100 px and the text "00:30/02:00". The mm:ss format drops hours, so
        /// 1:05:00 shows as 05:00. The method returns until the player knows the clip's duration.
        /// </summary>
        private void SetTimeLineAndTime()
        {
            if (videoblock_video.Source == null) return;
            if (!PresedTimeControl)
            {
                if (!videoblock_video.NaturalDuration.HasTimeSpan) return;
                TimeSpan totalduration = videoblock_video.NaturalDuration.TimeSpan;
                TimeSpan currentduration = videoblock_video.Position;
                double newWidth = (currentduration.TotalMilliseconds / totalduration.TotalMilliseconds) * vc_timecontrolpanel.ActualWidth;
                AnimationHelper.ChangeWidth(vc_timeline, newWidth);
                vc_timevalue.Text = $"{currentduration.ToString(@"mm\:ss")}/{totalduration.ToString(@"mm\:ss")}";
            }
        }
        /// <summary>
        /// Stops the timer during the update and restarts it afterwards, so each 300 ms interval
        /// counts from the end of the last redraw. It returns if close or unload has already
        /// cleared the timer.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (Timer == null) return;
            Timer.Stop();
            SetTimeLineAndTime();
            Timer.Start();
        }
        /// <summary>
        /// NaturalDuration first becomes available here, so progress is drawn immediately instead
        /// of waiting for the first tick.
        /// </summary>
        private void Videoblock_video_MediaOpened(object sender, RoutedEventArgs e)
        {
            Timer?.Start();
            SetTimeLineAndTime();
        }
        /// <summary>
        /// The close button turns to a translucent red on hover. The colour is set directly, not
        /// animated.
        /// </summary>
        private void closemessage_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button != null)
            {
                Border? border = button.Children.OfType<Border>().FirstOrDefault();
                if (border != null)
                {
                    border.Background = new SolidColorBrush(Color.FromArgb(153, 255, 0, 70));
                }
            }
        }
        /// <summary>
        /// Restores the same translucent black the arrow buttons use at rest.
        /// </summary>
        private void closemessage_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button != null)
            {
                Border? border = button.Children.OfType<Border>().FirstOrDefault();
                if (border != null)
                {
                    border.Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
                }
            }
        }
        private void closemessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseEventViewer();
        }
        /// <summary>
        /// Shared by the close button and the Escape key. Subscribers are notified first, and then
        /// the timer is released and the player emptied.
        /// </summary>
        public void CloseEventViewer()
        {
            if (CloseViewer != null)
            {
                CloseViewer();
            }
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
            videoblock_video.Stop();
            videoblock_video.Source = null;
        }
        /// <summary>
        /// The null check covers this event firing before videoblock_video is assigned during XAML
        /// loading. A value of 0 also sets IsMuted. Every change, including each step of a slider
        /// drag, is saved to Settings immediately.
        /// </summary>
        private void vc_volumeslider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (videoblock_video != null)
            {
                videoblock_video.Volume = e.NewValue;
                videoblock_video.IsMuted = (e.NewValue == 0);
                Settings.Instance.MediaVolume = e.NewValue;
                Settings.Instance.Save();
            }
        }
        /// <summary>
        /// Toggles mute through the slider, so ValueChanged applies and saves the result. For
        /// example, at 0.7 the first click stores 0.7 and sets the slider to 0, and a second click
        /// returns it to 0.7. If the stored value is 0, unmuting uses 0.5.
        /// </summary>
        private void vc_volumeicon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (vc_volumeslider.Value > 0)
            {
                _lastVolume = vc_volumeslider.Value;
                vc_volumeslider.Value = 0;
            }
            else
            {
                vc_volumeslider.Value = _lastVolume > 0 ? _lastVolume : 0.5;
            }
        }
        #region Animation
        /// <summary>
        /// Animates MinWidth from its current value to width over time milliseconds (200 by
        /// default).
        /// </summary>
        public void ChangeMinWidth(UIElement element, double width, int time = 200)
        {
            Duration duration = new Duration(TimeSpan.FromMilliseconds(time));

            DoubleAnimation animation = new DoubleAnimation(width, duration);
            element.BeginAnimation(Border.MinWidthProperty, animation);
        }
        /// <summary>
        /// Only builds a 200 ms eased colour animation; the caller has to start it on a brush.
        /// </summary>
        public ColorAnimation ChangeColor(Color color)
        {
            TimeSpan Duration = TimeSpan.FromMilliseconds(200);
            PowerEase easingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut };
            ColorAnimation animation = new ColorAnimation(color, Duration) { EasingFunction = easingFunction };
            return animation;
        }
        #endregion
        #region VideoAction
        /// <summary>
        /// Animates the colour of the border's own brush to translucent white. The cast relies on
        /// Background being a SolidColorBrush, as the constructor sets for these buttons.
        /// </summary>
        private void nextlockbutton_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button == null) return;
            Border? border = button.Children.OfType<Border>().FirstOrDefault();
            if (border == null) return;
            ColorAnimation colorAnimation = new ColorAnimation(Color.FromArgb(128, 255, 255, 255), TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };
            ((SolidColorBrush)border.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }
        private void nextlockbutton_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button == null) return;
            Border? border = button.Children.OfType<Border>().FirstOrDefault();
            if (border == null) return;
            ColorAnimation colorAnimation = new ColorAnimation(Color.FromArgb(102, 0, 0, 0), TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };
            ((SolidColorBrush)border.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }

        /// <summary>
        /// Advances with wrap-around; for example, with 3 items, index 2 goes to 0. Checking
        /// CanChangeMedia here keeps the index from moving while a transition is still in progress.
        /// </summary>
        private void nextlockbutton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!CanChangeMedia)
            {
                return;
            }
            else
            {
                if (ShowedIndex < Media.Count - 1)
                {
                    ShowedIndex++;
                }
                else
                {
                    ShowedIndex = 0;
                }
                SetMedia();
            }
        }

        private void backblockbutton_MouseEnter(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button == null) return;
            Border? border = button.Children.OfType<Border>().FirstOrDefault();
            if (border == null) return;
            ColorAnimation colorAnimation = new ColorAnimation(Color.FromArgb(128, 255, 255, 255), TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };
            ((SolidColorBrush)border.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }
        private void backblockbutton_MouseLeave(object sender, MouseEventArgs e)
        {
            Grid? button = sender as Grid;
            if (button == null) return;
            Border? border = button.Children.OfType<Border>().FirstOrDefault();
            if (border == null) return;
            ColorAnimation colorAnimation = new ColorAnimation(Color.FromArgb(102, 0, 0, 0), TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
            };
            ((SolidColorBrush)border.Background).BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }

        /// <summary>
        /// Steps back with wrap-around, so index 0 goes to Media.Count − 1.
        /// </summary>
        private void backblockbutton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!CanChangeMedia)
            {
                return;
            }
            else
            {
                if (ShowedIndex > 0)
                {
                    ShowedIndex--;
                }
                else
                {
                    ShowedIndex = Media.Count - 1;
                }
                SetMedia();
            }
        }
        #endregion
        /// <summary>
        /// Toggles the image between filling the panel (margin 0) and the inset margin. The flag
        /// flips only after the 200 ms delay, so a second click in that window repeats the same
        /// direction.
        /// </summary>
        private async void imageblock_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (FullScreenImage)
            {
                AnimationHelper.ChangeThickness(imageblock, new Thickness(30, 20, 30, 20));
                await Task.Delay(200);
                FullScreenImage = false;
            }
            else
            {
                AnimationHelper.ChangeThickness(imageblock, new Thickness(0));
                await Task.Delay(200);
                FullScreenImage = true;
            }
        }
        #region TimePreview
        /// <summary>
        /// Starts a scrub. The timeline and text then follow the pointer without seeking until
        /// release or leave.
        /// </summary>
        private void vc_timecontrolpanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PresedTimeControl = true;
            Point position = e.GetPosition(sender as UIElement);
            SetPreviewPosition(position.X);
        }
        private void vc_timecontrolpanel_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        /// <summary>
        /// Leaving the panel while pressed commits the seek at the exit point and ends the scrub.
        /// </summary>
        private void vc_timecontrolpanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (PresedTimeControl)
            {
                Point position = e.GetPosition(sender as UIElement);
                SetNewPosition(position.X);
                PresedTimeControl = false;
            }
        }
        private void vc_timecontrolpanel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (PresedTimeControl)
            {
                Point position = e.GetPosition(sender as UIElement);
                SetPreviewPosition(position.X);
            }
        }
        /// <summary>
        /// Commits the seek at the release point.
        /// </summary>
        private void vc_timecontrolpanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (PresedTimeControl)
            {
                Point position = e.GetPosition(sender as UIElement);
                SetNewPosition(position.X);
                PresedTimeControl = false;

            }
        }
        /// <summary>
        /// Maps x to a time in proportion to the panel width: x=150 on a 300 px panel of a 200 s
        /// clip seeks to 100 s. Playback then resumes through ChangeStatus.
        /// </summary>
        private void SetNewPosition(double x)
        {
            double relativePosition = x / vc_timecontrolpanel.ActualWidth;
            TimeSpan totalduration = videoblock_video.NaturalDuration.TimeSpan;
            TimeSpan newTime = TimeSpan.FromMilliseconds(relativePosition * totalduration.TotalMilliseconds);
            videoblock_video.Position = newTime;
            ChangeStatus(EStatus.Played);
        }
        /// <summary>
        /// The time is derived from x and then converted back to a width, which works out to x
        /// itself, rounded to 2 decimals. Clearing the width animation first lets the local Width
        /// assignment take effect.
        /// </summary>
        private void SetPreviewPosition(double x)
        {
            double relativePosition = x / vc_timecontrolpanel.ActualWidth;
            TimeSpan totalduration = videoblock_video.NaturalDuration.TimeSpan;
            TimeSpan newTime = TimeSpan.FromMilliseconds(relativePosition * totalduration.TotalMilliseconds);

            double newWidth = (newTime.TotalMilliseconds / totalduration.TotalMilliseconds) * vc_timecontrolpanel.ActualWidth;
            vc_timeline.BeginAnimation(WidthProperty, null);
            vc_timeline.Width = Math.Round(newWidth, 2);
            vc_timevalue.Text = $"{newTime.ToString(@"mm\:ss")}/{totalduration.ToString(@"mm\:ss")}";
        }
        #endregion
        #region Backward&&Forward
        /// <summary>
        /// The skip panel brightens to full opacity on hover and dims to 0.6 on leave.
        /// </summary>
        private void vcbp_beforepanel_MouseEnter(object sender, MouseEventArgs e)
        {
            AnimationHelper.ChangeOpacity(sender as Grid, 1);
        }
        private void vcbp_beforepanel_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimationHelper.ChangeOpacity(sender as Grid, 0.6);
        }
        private void vcbp_beforepanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Back10Seconds();
        }
        /// <summary>
        /// Seeks back 10 s with a floor of zero, so 25 s goes to 15 s and 7 s goes to 0. Play is
        /// called before the seek, so this also resumes a paused clip.
        /// </summary>
        public void Back10Seconds()
        {
            // An image, or a video not opened yet, has no duration to seek in.
            if (!videoblock_video.NaturalDuration.HasTimeSpan) return;
            TimeSpan totalduration = videoblock_video.NaturalDuration.TimeSpan;
            TimeSpan currentduration = videoblock_video.Position;

            double currentrewind = currentduration.TotalSeconds > 10.0
                ? currentduration.TotalSeconds - 10.0
                : 0;

            TimeSpan newDuration = TimeSpan.FromSeconds(currentrewind);
            videoblock_video.Play();
            videoblock_video.Position = newDuration;
            ChangeStatus(EStatus.Played);
        }
        /// <summary>
        /// Seeks forward 10 s, capped at the clip length: 30 s of 105 s goes to 40 s, and 100 s
        /// goes to 105 s.
        /// </summary>
        public void Next10Seconds()
        {
            // An image, or a video not opened yet, has no duration to seek in.
            if (!videoblock_video.NaturalDuration.HasTimeSpan) return;
            TimeSpan totalduration = videoblock_video.NaturalDuration.TimeSpan;
            TimeSpan currentduration = videoblock_video.Position;
            double currentrewind = currentduration.TotalSeconds < totalduration.TotalSeconds - 10.0
                  ? currentduration.TotalSeconds + 10.0
                  : totalduration.TotalSeconds;
            videoblock_video.Position = TimeSpan.FromSeconds(currentrewind);
            ChangeStatus(EStatus.Played);
        }
        private void vcbp_afterpanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Next10Seconds();
        }
        #endregion
        /// <summary>
        /// Toggles between play and pause based on the current Status.
        /// </summary>
        private void vcbp_viewpausepanel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ChangeStatus(Status == EStatus.Stoped ? EStatus.Played : EStatus.Stoped);
        }
        /// <summary>
        /// Both branches fade the two icons over 200 ms and then swap their ZIndex. Pausing stops
        /// the timer and pauses if the player allows it. Playing restarts the timer and calls Play;
        /// a clip whose position equals its duration (as left by MediaEnded) is rewound to 0 so
        /// play starts over. Because Status only changes after the await, a toggle within that
        /// window is ignored by CanChangeStatus.
        /// </summary>
        public async void ChangeStatus(EStatus newstatus)
        {
            if (!CanChangeStatus) return;
            CanChangeStatus = false;
            if (newstatus == EStatus.Stoped)
            {
                Timer?.Stop();
                AnimationHelper.ChangeOpacity(vcbp_view, 1);
                AnimationHelper.ChangeOpacity(vcbp_pause, 0);
                await Task.Delay(200);
                Panel.SetZIndex(vcbp_view, 1);
                Panel.SetZIndex(vcbp_pause, -1);
                if (videoblock_video.CanPause) videoblock_video.Pause();
            }
            else if (newstatus == EStatus.Played)
            {
                if (Timer != null)
                    Timer.Start();
                AnimationHelper.ChangeOpacity(vcbp_view, 0);
                AnimationHelper.ChangeOpacity(vcbp_pause, 1);
                await Task.Delay(200);
                Panel.SetZIndex(vcbp_view, -1);
                Panel.SetZIndex(vcbp_pause, 1);
                videoblock_video.Play();
                if (videoblock_video.NaturalDuration.HasTimeSpan)
                {
                    var duration = videoblock_video.NaturalDuration.TimeSpan;
                    var position = videoblock_video.Position;
                    if (duration.TotalSeconds == position.TotalSeconds)
                    {
                        videoblock_video.Position = TimeSpan.FromSeconds(0);
                    }
                }
            }
            Status = newstatus;
            CanChangeStatus = true;
        }

        /// <summary>
        /// Switches to the paused state at the end, so the next play goes through the rewind branch
        /// of ChangeStatus.
        /// </summary>
        private void videoblock_video_MediaEnded(object sender, RoutedEventArgs e)
        {
            ChangeStatus(EStatus.Stoped);
        }
        /// <summary>
        /// Key events are passed in by the caller. Escape closes, the left and right arrows seek 10
        /// s within the video instead of changing the item, and Space toggles playback.
        /// </summary>
        public void KeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseEventViewer();
            }
            else if (e.Key == Key.Right)
            {
                Next10Seconds();
            }
            else if (e.Key == Key.Left)
            {
                Back10Seconds();
            }
            else if (e.Key == Key.Space)
            {
                ChangeStatus(Status == EStatus.Stoped ? EStatus.Played : EStatus.Stoped);
            }
        }

        /// <summary>
        /// A click on the video toggles playback the same way as the play/pause button.
        /// </summary>
        private void videoblock_video_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
      
            ChangeStatus(Status == EStatus.Stoped ? EStatus.Played : EStatus.Stoped);
        }
    }
}
