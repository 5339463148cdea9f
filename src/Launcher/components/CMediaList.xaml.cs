/*
 * Shows a horizontal strip of media cards, one 200×120 card per CProductMedia, which the prev/next
 * buttons and the mouse wheel page through one card step at a time. LoadMedia replaces the list,
 * cancels any earlier build and starts Set. Set creates the cards one after another, awaiting each
 * thumbnail, and adds them to content_ only once all are built. ShowedIndex is the first visible
 * card and drives scrolling. ActiveIndex is the highlighted card, found in ItemBorders and
 * ActiveLines by creation order. Clicking a card highlights it and raises ShowMedia with the list
 * and the card's position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Launcher.components
{
    public partial class CMediaList : UserControl
    {
        #region Константы и shared-ресурсы

        /// <summary>
        /// One frozen shadow shared by every card on hover. Freezing makes it read-only, so one
        /// instance can be assigned to many elements.
        /// </summary>
        private static readonly DropShadowEffect SharedHoverShadow = CreateFrozenShadow();

        private static DropShadowEffect CreateFrozenShadow()
        {
            var effect = new DropShadowEffect
            {
                ShadowDepth = 4,
                Direction = 270,
                BlurRadius = 16,
                Color = Colors.Black,
                Opacity = 0.30
            };
            effect.Freeze();
            return effect;
        }

        // --- Цветовая палитра "Обзор" ---
        private static readonly Color OrangeAccent = (Color)ColorConverter.ConvertFromString("#FCA63F");
        private static readonly Color OrangeEnd = (Color)ColorConverter.ConvertFromString("#FA8B54");
        
        private static readonly Color ItemBorderDefault = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        private static readonly Color ItemBorderHover = Color.FromArgb(0x40, 0xFC, 0xA6, 0x3F);
        private static readonly Color ItemBorderActive = Color.FromArgb(0x66, 0xFC, 0xA6, 0x3F);
        private static readonly Color ItemBgColor = Color.FromArgb(0x06, 0xFF, 0xFF, 0xFF);
        private static readonly Color NavBtnBorderHover = Color.FromArgb(0x33, 0xFC, 0xA6, 0x3F);

        private const int WidthElement = 200;
        private const int HeightElement = 120;
        private const int GapSize = 8;
        /// <summary>
        /// 208 pixels: one card plus the gap before the next card, the distance one paging step
        /// scrolls.
        /// </summary>
        private const int ScrollStep = WidthElement + GapSize;
        private const double CornerRadius = 10;

        #endregion

        /// <summary>
        /// Cancels the card build started by the previous LoadMedia call. It is replaced on each
        /// load and disposed on unload.
        /// </summary>
        private CancellationTokenSource? _setCts;

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // базовый Border оставляем, только кнопки навигации анимируем
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // Re-clamps ShowedIndex and refreshes the button opacity when the pointer leaves the
            // control.
            SetButtonStatus();
        }

        public void SetLanguage(Dictionary.ELang language)
        {
            mediaLabel.Text = Dictionary.GetValue("Медиа", language);
        }

        private List<CProductMedia> Media = new List<CProductMedia>();
        private bool CanNextRight = true;
        private bool CanNextLeft = true;
        /// <summary>
        /// Index of the card at the left edge of the viewport; the scroll offset is ScrollStep
        /// times this value.
        /// </summary>
        private int ShowedIndex = 0;
        /// <summary>
        /// Card that carries the active border and bottom line. Each load resets it to 0, so the
        /// first card starts active.
        /// </summary>
        private int ActiveIndex = 0;
        private List<Border> ItemBorders = new List<Border>();
        private List<Border> ActiveLines = new List<Border>();

        public delegate void ShowedDelegeta(List<CProductMedia> mediaList, int showedIndex);
        public event ShowedDelegeta? ShowMedia;

        public void LoadMedia(List<CProductMedia> mediafrom)
        {
            ShowedIndex = 0;
            ActiveIndex = 0;
            Media = mediafrom;
            ItemBorders.Clear();
            ActiveLines.Clear();

            // Cancelling first makes a Set still running for an earlier list stop at its next
            // check instead of adding stale cards. Set is not awaited, so this method returns
            // while thumbnails are still loading.
            _setCts?.Cancel();
            _setCts?.Dispose();
            _setCts = new CancellationTokenSource();
            Set(_setCts.Token);

            // Queued at Loaded priority so layout has run and galleryScroll.ActualWidth is known
            // when the button state is computed. Set calls SetButtonStatus again once the cards
            // are added.
            Dispatcher.BeginInvoke(() => SetButtonStatus(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void CMediaList_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops any running build; a later LoadMedia creates a fresh source.
            _setCts?.Cancel();
            _setCts?.Dispose();
            _setCts = null;
        }

        public CMediaList()
        {
            InitializeComponent();
            Unloaded += CMediaList_Unloaded;
        }

        private void SetButtonStatus()
        {
            double count = WidthMedia();
            // Falls back to the control's own width before the scroll viewer has been measured.
            // With no width at all, both directions are disabled.
            double widthClip = galleryScroll.ActualWidth > 0 ? galleryScroll.ActualWidth : ActualWidth;

            if (widthClip <= 0)
            {
                CanNextRight = false;
                CanNextLeft = false;
                return;
            }

            // Сколько карточек помещается в viewport
            int visibleCards = Math.Max(1, (int)Math.Floor(widthClip / ScrollStep));
            int maxStart = Math.Max(0, Media.Count - visibleCards);

            ShowedIndex = Math.Min(ShowedIndex, maxStart);
            ShowedIndex = Math.Max(0, ShowedIndex);

            CanNextLeft = ShowedIndex > 0;
            // Disabled buttons are dimmed to 0.4, not hidden; the click and wheel handlers check
            // CanNextLeft and CanNextRight themselves.
            AnimationHelper.ChangeOpacity(btnPrev, CanNextLeft ? 1.0 : 0.4, WidthElement);

            CanNextRight = ShowedIndex < maxStart;
            AnimationHelper.ChangeOpacity(btnNext, CanNextRight ? 1.0 : 0.4, WidthElement);
        }

        private static void LogToFile(string msg)
        {
            try
            {
                var path = System.IO.Path.Combine(Cls.Any.Functions.PathBase, "media_debug.log");
                System.IO.File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        private async Task Set(CancellationToken ct)
        {
            // Clears the old cards and the border and line lists before rebuilding, so their
            // positions follow the creation order of the new list.
            content_.Children.Clear();
            ItemBorders.Clear();
            ActiveLines.Clear();

            var elements = new List<Grid>();

            for (int i = 0; i < Media.Count; i++)
            {
                if (ct.IsCancellationRequested) return;

                try
                {
                    // Cards are built one at a time, so a slow thumbnail delays every card after
                    // it. Cancellation is checked before and after each await.
                    var el = await CreateMediaElement(Media[i], i, ct);
                    if (ct.IsCancellationRequested) return;
                    // Only the first card has no left margin, which matches the GapSize part of
                    // ScrollStep.
                    el.Margin = i == 0 ? new Thickness(0, 0, 0, 0) : new Thickness(GapSize, 0, 0, 0);
                    elements.Add(el);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception) { /* пропускаем битое медиа в слоте */ }
            }

            if (ct.IsCancellationRequested) return;
            // The cards are attached together only after the loop, so the strip never shows a
            // partly built list.
            foreach (var el in elements) content_.Children.Add(el);
            SetButtonStatus();
        }

        private double WidthMedia()
        {
            int count = Media.Count;
            if (count <= 0) return 0;
            // Total strip width; for example, 5 cards give 200*5 + 8*4 = 1032.
            return WidthElement * count + GapSize * (count - 1);
        }

        /// <summary>
        /// Moves the highlight. The old active card's border fades to the default colour and its
        /// bottom line to transparent, then the new card gets the active colour and a visible line.
        /// An out-of-range index on either side is skipped.
        /// </summary>
        private void UpdateActiveHighlight(int newActiveIndex)
        {
            // Сбрасываем старую активную карточку
            if (ActiveIndex >= 0 && ActiveIndex < ItemBorders.Count)
            {
                var oldBorder = ItemBorders[ActiveIndex];
                AnimationHelper.AnimateBorderColor(oldBorder, ItemBorderDefault, 200);
                if (ActiveIndex < ActiveLines.Count)
                    AnimationHelper.ChangeOpacity(ActiveLines[ActiveIndex], 0, 200);
            }

            ActiveIndex = newActiveIndex;

            // Ставим новую активную карточку
            if (ActiveIndex >= 0 && ActiveIndex < ItemBorders.Count)
            {
                var newBorder = ItemBorders[ActiveIndex];
                AnimationHelper.AnimateBorderColor(newBorder, ItemBorderActive, 200);
                if (ActiveIndex < ActiveLines.Count)
                    AnimationHelper.ChangeOpacity(ActiveLines[ActiveIndex], 1, 200);
            }
        }

        /// <summary>
        /// Builds one card: a clipped Grid holding the image Border, a play overlay for videos, and
        /// the bottom accent line, plus hover and click handlers. The Border and the line are
        /// appended to ItemBorders and ActiveLines as a side effect, so the calls must run in list
        /// order. Throws OperationCanceledException when ct is cancelled.
        /// </summary>
        private async Task<Grid> CreateMediaElement(CProductMedia media, int index, CancellationToken ct)
        {
            // --- Grid-обёртка элемента ---
            Grid gr_ = new Grid
            {
                Width = WidthElement,
                Height = HeightElement,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = new TranslateTransform(0, 0)
            };
            // Rounded clip with the same radius as the Border, so the image and overlays show no
            // square corners.
            GeometryGroup grclip_ = new GeometryGroup();
            grclip_.Children.Add(new RectangleGeometry()
            {
                Rect = new Rect(0, 0, gr_.Width, gr_.Height),
                RadiusX = CornerRadius,
                RadiusY = CornerRadius
            });
            gr_.Clip = grclip_;

            // --- Основной контейнер (Border) ---
            Border itemBorder = new Border
            {
                CornerRadius = new CornerRadius(CornerRadius),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(index == ActiveIndex ? ItemBorderActive : ItemBorderDefault),
                Background = new SolidColorBrush(ItemBgColor)
            };

            // The bundled back.png is the fallback picture when no URL is given or when the
            // download fails or returns null.
            ImageSource backimg_ = await ImageService.GetImageSourceFromResourceAsync("back.png");
            ct.ThrowIfCancellationRequested();

            // Videos show their Thumbnail; any other type uses Url directly as the image.
            string? imageUrl = media.Type == "video" ? media.Thumbnail : media.Url;

            if (!string.IsNullOrEmpty(imageUrl))
            {
                try
                {
                    var trygetimg_ = await ImageService.GetImageSourceFromUrl(imageUrl!);
                    ct.ThrowIfCancellationRequested();
                    if (trygetimg_ != null) backimg_ = trygetimg_;
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }

            ct.ThrowIfCancellationRequested();
            // Replaces the plain background set above with the picture, cropped to fill the card.
            itemBorder.Background = new ImageBrush { ImageSource = backimg_, Stretch = Stretch.UniformToFill };
            gr_.Children.Add(itemBorder);
            // Added only after the image step, so a card that throws earlier has no entry here.
            ItemBorders.Add(itemBorder);

            // --- Видео: полупрозрачный overlay с кнопкой Play ---
            if (media.Type == "video")
            {
                Grid playOverlay = new Grid();

                var darkOverlay = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)),
                    RadiusX = CornerRadius,
                    RadiusY = CornerRadius
                };
                playOverlay.Children.Add(darkOverlay);

                var playCircle = new Border
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(16),
                    Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var playIcon = new TextBlock
                {
                    Text = "▶",
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 0)
                };
                playCircle.Child = playIcon;
                playOverlay.Children.Add(playCircle);
                gr_.Children.Add(playOverlay);
            }

            // --- Акцентная линия снизу (для активной карточки) ---
            var activeLine = new Border
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(0, 0, CornerRadius, CornerRadius),
                Opacity = index == ActiveIndex ? 1 : 0,
                Background = new LinearGradientBrush(OrangeAccent, OrangeEnd, 0)
            };
            // Added last, so it is drawn on top of the image and the play overlay.
            gr_.Children.Add(activeLine);
            ActiveLines.Add(activeLine);

            // --- Анимации карточки ---
            int capturedIndex = index;

            // On hover the active card keeps its border colour, the card lifts 2 px with an eased
            // animation, and the shared shadow is applied. MouseLeave reverses all three.
            gr_.MouseEnter += (obj, e) =>
            {
                // Hover border (только если не активная)
                if (capturedIndex != ActiveIndex)
                {
                    AnimationHelper.AnimateBorderColor(itemBorder, ItemBorderHover, 200);
                }

                // Translate up 2px
                if (gr_.RenderTransform is TranslateTransform tt)
                {
                    var anim = new DoubleAnimation(-2, new Duration(TimeSpan.FromMilliseconds(200)))
                    {
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                    };
                    tt.BeginAnimation(TranslateTransform.YProperty, anim);
                }

                // Interactive lift shadow
                gr_.Effect = SharedHoverShadow;
            };

            gr_.MouseLeave += (obj, e) =>
            {
                // ActiveIndex is read when the pointer leaves, so a card clicked while hovered
                // returns to the active colour, not the default.
                if (capturedIndex != ActiveIndex)
                {
                    AnimationHelper.AnimateBorderColor(itemBorder, ItemBorderDefault, 200);
                }
                else
                {
                    AnimationHelper.AnimateBorderColor(itemBorder, ItemBorderActive, 200);
                }

                if (gr_.RenderTransform is TranslateTransform tt)
                {
                    var anim = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(200)))
                    {
                        EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                    };
                    tt.BeginAnimation(TranslateTransform.YProperty, anim);
                }

                gr_.Effect = null;
            };

            // A click counts only when the button is both pressed and released over this card.
            // Leaving the card clears the flag, so pressing elsewhere, or dragging out and back
            // in, does not select it.
            bool mouseDownOnThis = false;
            gr_.PreviewMouseLeftButtonDown += (obj, e) =>
            {
                mouseDownOnThis = true;
            };

            gr_.PreviewMouseLeftButtonUp += (obj, e) =>
            {
                if (mouseDownOnThis)
                {
                    // The highlight moves before ShowMedia is raised.
                    UpdateActiveHighlight(capturedIndex);
                    ShowElementEventStart(media);
                }
                mouseDownOnThis = false;
            };

            gr_.MouseLeave += (obj2, e2) =>
            {
                mouseDownOnThis = false;
            };

            return gr_;
        }

        /// <summary>
        /// Converts a CProductMedia type string: "img" becomes Image, "video" becomes Video, and
        /// anything else stays Null. Only Url is copied; Thumbnail keeps its empty default.
        /// </summary>
        public class CMedia
        {
            public enum EType { Null, Image, Video }

            public EType Type = EType.Null;
            public string Url = "";
            public string Thumbnail = "";

            public CMedia(CProductMedia mediafrom)
            {
                switch (mediafrom.Type)
                {
                    case "img": Type = EType.Image; break;
                    case "video": Type = EType.Video; break;
                }
                Url = mediafrom.Url;
            }

            public CMedia() { }
        }

        public void ShowElementEventStart(CProductMedia media)
        {
            // Looks the media up in the current list so the event can report its position. A media
            // object no longer in the list, for example after LoadMedia replaced it, raises
            // nothing.
            int showedIndex = Media.IndexOf(media);
            if (showedIndex < 0) return;

            if (ShowMedia != null)
            {
                ShowMedia(Media, showedIndex);
            }
        }

        private void AnimateList()
        {
            // Example: a ShowedIndex of 2 scrolls to 416 px, which puts the third card at the left
            // edge.
            double targetOffset = ScrollStep * ShowedIndex;
            galleryScroll.ScrollToHorizontalOffset(targetOffset);
        }

        // ========== Навигационные кнопки ==========

        private void btnPrev_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovered nav buttons get an orange border and arrow; MouseLeave returns them to the
            // faint white border and grey arrow.
            AnimationHelper.AnimateBrushColor(btnPrevBorderBrush, NavBtnBorderHover, 200);
            AnimationHelper.AnimateBrushColor(btnPrevFg, OrangeAccent, 200);
        }

        private void btnPrev_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimationHelper.AnimateBrushColor(btnPrevBorderBrush, Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF), 200);
            AnimationHelper.AnimateBrushColor(btnPrevFg, Color.FromArgb(0xFF, 0x66, 0x66, 0x66), 200);
        }

        private void btnPrev_Click(object sender, MouseButtonEventArgs e)
        {
            if (!CanNextLeft) return;
            // SetButtonStatus runs before scrolling, so the new index is clamped first.
            ShowedIndex--;
            SetButtonStatus();
            AnimateList();
        }

        private void btnNext_MouseEnter(object sender, MouseEventArgs e)
        {
            AnimationHelper.AnimateBrushColor(btnNextBorderBrush, NavBtnBorderHover, 200);
            AnimationHelper.AnimateBrushColor(btnNextFg, OrangeAccent, 200);
        }

        private void btnNext_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimationHelper.AnimateBrushColor(btnNextBorderBrush, Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF), 200);
            AnimationHelper.AnimateBrushColor(btnNextFg, Color.FromArgb(0xFF, 0x66, 0x66, 0x66), 200);
        }

        private void btnNext_Click(object sender, MouseButtonEventArgs e)
        {
            if (!CanNextRight) return;
            ShowedIndex++;
            SetButtonStatus();
            AnimateList();
        }

        private void GalleryClip_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resized viewport changes how many cards fit, and with it maxStart.
            SetButtonStatus();
        }

        private void GalleryClip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Горизонтальный скролл колёсиком мыши: вверх = prev, вниз = next
            if (e.Delta > 0 && CanNextLeft)
            {
                ShowedIndex--;
                SetButtonStatus();
                AnimateList();
            }
            else if (e.Delta < 0 && CanNextRight)
            {
                ShowedIndex++;
                SetButtonStatus();
                AnimateList();
            }
            // Handled is always set, so the wheel never reaches an outer scroll container, even
            // when no paging happened.
            e.Handled = true;
        }
    }
}
