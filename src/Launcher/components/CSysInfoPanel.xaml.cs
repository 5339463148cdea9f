/*
 * Shows a system diagnostics report as styled cards and turns page buttons into events, leaving
 * collection, fixes, copying, saving and opening links to subscribers. Render clears its four
 * hosts, puts the problems card full width on top and spreads the other cards over three columns
 * by estimated height. Text goes through Dictionary translation in the current language.
 * SetLanguage updates the fixed captions at once, but cards and documentation links change only on
 * the next Render. SetBusy disables and dims the three action buttons, and their click handlers
 * check IsEnabled before raising events.
 */
using Cls;
using Cls.SysInfo;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Launcher.components
{
	/// <summary>
	/// Экран диагностики системы: только отображение отчёта и кнопки страницы.
	/// </summary>
	public partial class CSysInfoPanel : UserControl
	{
		/// <summary>
		/// Parameterless page events raised by the click handlers at the end of the class; each is
		/// invoked with ?. so having no subscriber is harmless.
		/// </summary>
		public event Action BackRequested;
		public event Action RefreshRequested;
		public event Action CopyRequested;
		public event Action SaveRequested;

		/// <summary>Открыть страницу документации (страницы доступны на трёх языках).</summary>
		public event Action<string> DocRequested;

		/// <summary>Кнопка исправления рядом с пунктом.</summary>
		public event Action<SysFix> FixRequested;

		#region Кисти

		/// <summary>
		/// Static brushes are shared by every card built here; freezing makes them read-only, which
		/// is what allows one instance to be used by many elements.
		/// </summary>
		private static readonly Brush CardBackground  = Frozen(Color.FromRgb(30, 31, 34));
		private static readonly Brush CardBorder      = Frozen(Color.FromArgb(20, 255, 255, 255));
		private static readonly Brush TitleBrush      = Frozen(Color.FromRgb(102, 102, 102));
		private static readonly Brush LabelBrush      = Frozen(Color.FromRgb(136, 136, 136));
		private static readonly Brush ValueBrush      = Frozen(Color.FromRgb(221, 221, 221));
		private static readonly Brush GoodBrush       = Frozen(Color.FromRgb(62, 176, 93));
		private static readonly Brush BadBrush        = Frozen(Color.FromRgb(255, 77, 94));
		private static readonly Brush WarnBrush       = Frozen(Color.FromRgb(240, 184, 28));
		private static readonly Brush UnknownBrush    = Frozen(Color.FromRgb(119, 119, 119));

		/// <summary>
		/// Creates a solid brush and freezes it; card builders call it for tints and hover colours,
		/// so each call yields a new frozen instance.
		/// </summary>
		private static SolidColorBrush Frozen(Color color)
		{
			SolidColorBrush brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Maps an item state to its text colour; any state outside the four listed falls back to
		/// the neutral value colour.
		/// </summary>
		private static Brush StateBrush(EItemState state)
		{
			switch (state)
			{
				case EItemState.Good: return GoodBrush;
				case EItemState.Bad: return BadBrush;
				case EItemState.Warn: return WarnBrush;
				case EItemState.Unknown: return UnknownBrush;
				default: return ValueBrush;
			}
		}

		/// <summary>
		/// The cast holds because StateBrush only returns brushes made by Frozen. Alpha 26 of 255
		/// gives about a 10% tint: Good (62,176,93) becomes ARGB (26,62,176,93), used as the fill
		/// behind a badge's value.
		/// </summary>
		private static Brush StateFill(EItemState state)
		{
			Color color = ((SolidColorBrush)StateBrush(state)).Color;
			return Frozen(Color.FromArgb(26, color.R, color.G, color.B));
		}

		#endregion

		// --------------------------------------------------------------
		// ЯЗЫК

		private Dictionary.ELang _language = Dictionary.ELang.Ru;

		/// <summary>
		/// Captions are not localized here; they are translated when SetLanguage is called.
		/// </summary>
		public CSysInfoPanel()
		{
			InitializeComponent();
		}

		/// <summary>Сменить язык экрана. Карточки переводятся при следующем Render.</summary>
		public void SetLanguage(Dictionary.ELang language)
		{
			_language = language;
			// Only the four fixed captions are retranslated now; cards already on screen keep
			// their old language until Render runs again.
			Localize();
		}

		/// <summary>
		/// The keys are the Russian captions, which Dictionary maps to the selected language.
		/// </summary>
		private void Localize()
		{
			sysinfo_title.Text = T("Диагностика системы");
			sysinfo_copy_text.Text = T("Скопировать отчёт");
			sysinfo_save_text.Text = T("Скачать отчёт");
			sysinfo_refresh_text.Text = T("Проверить заново");
		}

		/// <summary>Язык документации диагностики (ru/en/zh).</summary>
		private SysDocs.EDocLang DocLanguage
		{
			get
			{
				// En and Zh have their own documentation language; Ru and any other language value
				// use the Russian pages.
				switch (_language)
				{
					case Dictionary.ELang.En: return SysDocs.EDocLang.En;
					case Dictionary.ELang.Zh: return SysDocs.EDocLang.Zh;
					default: return SysDocs.EDocLang.Ru;
				}
			}
		}

		/// <summary>Служебный ключ Dictionary → текст текущего языка.</summary>
		private string T(string key) => string.IsNullOrEmpty(key) ? "" : Dictionary.GetValue(key, _language);

		/// <summary>
		/// Шаблон из Dictionary: берём перевод, подставляем аргументы.
		/// При ошибке формата остаётся перевод без подстановки.
		/// </summary>
		private string Format(string template, object[] args)
		{
			// An empty or null template short-circuits to an empty string without a dictionary
			// lookup.
			if (string.IsNullOrEmpty(template))
				return "";
			string text = T(template);
			// With no arguments the translation is returned as is, so any braces in it stay
			// literal.
			if (args == null || args.Length == 0)
				return text;
			// string.Format throws when the translated text has a placeholder with no matching
			// argument or bad braces. For example, "{0} of {1}" with one argument throws, and the
			// catch returns the translation unformatted.
			try
			{
				return string.Format(text, args);
			}
			catch
			{
				return text;
			}
		}

		private string Note(SysCard card)
		{
			// A blank note becomes null, so BuildCardHeader leaves out the note block on the
			// right.
			return string.IsNullOrWhiteSpace(card.Note) ? null : Format(card.Note, card.NoteArgs);
		}

		/// <summary>
		/// Label, Value and Hint each translate an item key and then substitute that item's own
		/// argument array.
		/// </summary>
		private string Label(SysItem item) => Format(item.Label, item.LabelArgs);

		private string Value(SysItem item) => Format(item.Value, item.ValueArgs);

		/// <summary>Значения карточек, которые коллектор уже перевёл (динамика, не ключи).</summary>
		private string Value(SysCard card, SysItem item) => card.RawValues ? item.Value : Format(item.Value, item.ValueArgs);

		/// <summary>
		/// Callers check item.Hint for blank text before calling this, so empty hints produce no
		/// tooltip or line.
		/// </summary>
		private string Hint(SysItem item) => Format(item.Hint, item.HintArgs);

		// --------------------------------------------------------------
		// ЗАНЯТОСТЬ: блокировка кнопок на время проверки.

		public void SetBusy(bool busy, string subtitle = null)
		{
			// Disabled buttons are also dimmed to half opacity; the refresh, copy and save
			// handlers below return early while IsEnabled is false.
			sysinfo_refresh_button.IsEnabled = !busy;
			sysinfo_copy_button.IsEnabled = !busy;
			sysinfo_save_button.IsEnabled = !busy;
			sysinfo_refresh_button.Opacity = busy ? 0.5 : 1;
			sysinfo_copy_button.Opacity = busy ? 0.5 : 1;
			sysinfo_save_button.Opacity = busy ? 0.5 : 1;
			// A null subtitle leaves the current subtitle text unchanged; Render overwrites it
			// anyway.
			if (subtitle != null)
				sysinfo_subtitle.Text = subtitle;
		}

		// --------------------------------------------------------------
		// ПЛИТКА / БЕЙДЖИ

		/// <summary>
		/// Карточка «ПРОБЛЕМЫ» на всю ширину сверху, остальные карточки — в три колонки:
		/// каждая новая идёт в колонку с наименьшей оценённой высотой.
		/// </summary>
		public void Render(SysInfoReport report)
		{
			// All four hosts are cleared first, so calling Render again replaces the previous
			// report instead of appending to it.
			sysinfo_problems_host.Children.Clear();
			sysinfo_column_0.Children.Clear();
			sysinfo_column_1.Children.Clear();
			sysinfo_column_2.Children.Clear();

			// Summary gets T so its wording is translated; the collection time is shown in 24-hour
			// hours:minutes:seconds.
			sysinfo_subtitle.Text = SysReport.Summary(report, T) + "  ·  " + report.CollectedAt.ToString("HH:mm:ss");

			// The top card is found by its title key; if the report has none, the top host stays
			// empty.
			SysCard problems = report.Find("ПРОБЛЕМЫ");
			if (problems != null)
				sysinfo_problems_host.Children.Add(BuildProblemsCard(problems));

			StackPanel[] columns = { sysinfo_column_0, sysinfo_column_1, sysinfo_column_2 };
			// One running height per column, all starting at zero.
			double[] heights = new double[columns.Length];
			foreach (SysCard card in report.Cards)
			{
				// Cards with the Problems layout never go into the columns; the top slot is filled
				// only by the title lookup above.
				if (card.Layout == ECardLayout.Problems)
					continue;
				// A card with no items and no blank-free note would be an empty frame, so it is
				// skipped.
				if (card.Items.Count == 0 && string.IsNullOrWhiteSpace(card.Note))
					continue;

				// IndexOf on the minimum picks the leftmost of tied columns. With heights {0,0,0}
				// the first card goes to column 0; after adding 230 the heights are {230,0,0}, so
				// the next card goes to column 1.
				int column = Array.IndexOf(heights, heights.Min());
				columns[column].Children.Add(BuildCard(card));
				// An estimate is added rather than ActualHeight, because elements just created
				// have not been measured yet.
				heights[column] += EstimateHeight(card);
			}
		}

		/// <summary>
		/// Карточка «ПРОБЛЕМЫ»: по строке на найденную проблему, либо сообщение,
		/// что проблем нет. Рамка окрашена по общей серьёзности.
		/// </summary>
		private UIElement BuildProblemsCard(SysCard card)
		{
			// No items means no problems were found; the card's note is still shown in the header.
			bool healthy = card.Items.Count == 0;

			StackPanel content = new StackPanel();
			content.Children.Add(BuildCardHeader(
				healthy ? T("ПРОБЛЕМ НЕ НАЙДЕНО") : T("НАЙДЕННЫЕ ПРОБЛЕМЫ"),
				Note(card),
				card.NoteState));

			if (healthy)
			{
				content.Children.Add(new TextBlock
				{
					Text = T("Система готова к запуску софта. Если он всё равно не работает — нажмите «Скопировать отчёт» и отправьте его в поддержку."),
					Foreground = LabelBrush,
					FontSize = 13,
					FontFamily = AppFont,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 4, 0, 0)
				});
			}

			// When healthy the list is empty, so only the message above follows the header.
			foreach (SysItem item in card.Items)
				content.Children.Add(BuildProblemRow(item));

			// Green when there are no items, red when the overall note state is Bad, and yellow
			// for every other state while items exist.
			Brush accent = healthy ? GoodBrush : (card.NoteState == EItemState.Bad ? BadBrush : WarnBrush);

			// The left edge is twice as thick as the others, so the accent colour reads as a side
			// stripe.
			Border frame = new Border
			{
				Background = CardBackground,
				BorderBrush = accent,
				BorderThickness = new Thickness(2, 1, 1, 1),
				CornerRadius = new CornerRadius(12),
				Padding = new Thickness(18, 14, 18, 16),
				Margin = new Thickness(0, 0, 0, 14),
				Child = content
			};
			return frame;
		}

		/// <summary>Одна проблемная строка: серьёзность, факт, действие, исправление, ссылка.</summary>
		private UIElement BuildProblemRow(SysItem item)
		{
			// A fixed 3-pixel column holds the severity stripe and the star column holds the text.
			Grid row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			// цветная полоска слева — серьёзность проблемы
			Border marker = new Border
			{
				Background = StateBrush(item.State),
				CornerRadius = new CornerRadius(2),
				Margin = new Thickness(0, 2, 12, 2),
			};
			Grid.SetColumn(marker, 0);
			row.Children.Add(marker);

			StackPanel details = new StackPanel();
			Grid.SetColumn(details, 1);

			// серьёзность и факт в одну строку
			StackPanel badge = new StackPanel { Orientation = Orientation.Horizontal };
			// Bad items are labelled critical; every other state, Warn or not, gets the attention
			// label.
			badge.Children.Add(new TextBlock
			{
				Text = item.State == EItemState.Bad ? T("КРИТИЧНО") : T("ВНИМАНИЕ"),
				Foreground = StateBrush(item.State),
				FontSize = 10,
				FontWeight = FontWeights.Bold,
				FontFamily = AppFont,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 8, 0)
			});
			// Extra, when present, is translated and prefixed. With Extra "X", Label "L" and Value
			// "V" the line reads "X · L: V". The line is trimmed with an ellipsis rather than
			// wrapped.
			badge.Children.Add(new TextBlock
			{
				Text = string.IsNullOrWhiteSpace(item.Extra) ? Label(item) + ": " + Value(item) : T(item.Extra) + " · " + Label(item) + ": " + Value(item),
				Foreground = ValueBrush,
				FontSize = 13,
				FontWeight = FontWeights.SemiBold,
				FontFamily = AppFont,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis
			});
			details.Children.Add(badge);

			// что делать — строкой ниже
			if (!string.IsNullOrWhiteSpace(item.Hint))
			{
				// The hint is shown as a wrapped line under the fact, unlike the key-value and
				// grid cards, where it is only a tooltip.
				details.Children.Add(new TextBlock
				{
					Text = Hint(item),
					Foreground = LabelBrush,
					FontSize = 12,
					FontFamily = AppFont,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 3, 0, 0)
				});
			}

			// действия: исправление и переход на страницу документации рядом
			StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };

			// A fix button appears only when the item carries a fix, and a documentation link only
			// when it names a page.
			if (item.Fix != null)
				actions.Children.Add(BuildFixButton(item.Fix));

			if (item.Doc.HasValue)
				actions.Children.Add(BuildDocLink(item.Doc.Value));

			// The actions row is added only if it got at least one button, so items without
			// actions have no empty 7-pixel gap.
			if (actions.Children.Count > 0)
				details.Children.Add(actions);

			row.Children.Add(details);
			return row;
		}

		/// <summary>Кнопка исправления найденной проблемы.</summary>
		private UIElement BuildFixButton(SysFix fix)
		{
			// The fix caption is a Dictionary key and is translated like the other texts.
			TextBlock text = new TextBlock
			{
				Text = T(fix.Caption),
				Foreground = WarnBrush,
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				FontFamily = AppFont,
				VerticalAlignment = VerticalAlignment.Center,
			};
			// A Border stands in for a button; its fill and outline use the warning colour's RGB
			// at low alpha.
			Border button = new Border
			{
				Background = Frozen(Color.FromArgb(20, 240, 184, 28)),
				BorderBrush = Frozen(Color.FromArgb(51, 240, 184, 28)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(8),
				Padding = new Thickness(10, 5, 10, 5),
				Margin = new Thickness(0, 0, 8, 0),
				Cursor = Cursors.Hand,
				Child = text
			};
			// The click only reports the fix; applying it is left to the FixRequested subscriber.
			button.MouseLeftButtonDown += (_, _) => FixRequested?.Invoke(fix);
			// Hovering raises the tint alpha from 20 to 40 and leaving restores it; each swap
			// creates a new frozen brush.
			button.MouseEnter += (_, _) => button.Background = Frozen(Color.FromArgb(40, 240, 184, 28));
			button.MouseLeave += (_, _) => button.Background = Frozen(Color.FromArgb(20, 240, 184, 28));
			return button;
		}

		/// <summary>Кнопка перехода на страницу документации на текущем языке.</summary>
		private UIElement BuildDocLink(EDocPage page)
		{
			// The URL and title are fixed when the row is built, so a later language change
			// reaches the links only after Render runs again.
			string url = SysDocs.Url(page, DocLanguage);

			TextBlock text = new TextBlock
			{
				Text = SysDocs.Title(page, DocLanguage) + "  →",
				Foreground = Frozen(Color.FromRgb(79, 195, 247)),
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				FontFamily = AppFont,
				VerticalAlignment = VerticalAlignment.Center
			};
			Border button = new Border
			{
				Background = Frozen(Color.FromArgb(20, 79, 195, 247)),
				BorderBrush = Frozen(Color.FromArgb(51, 79, 195, 247)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(8),
				Padding = new Thickness(10, 5, 10, 5),
				Margin = new Thickness(0),
				HorizontalAlignment = HorizontalAlignment.Left,
				Cursor = Cursors.Hand,
				ToolTip = url,
				Child = text
			};
			// The click passes the URL to DocRequested; this control does not open it itself.
			button.MouseLeftButtonDown += (_, _) => DocRequested?.Invoke(url);
			button.MouseEnter += (_, _) => button.Background = Frozen(Color.FromArgb(40, 79, 195, 247));
			button.MouseLeave += (_, _) => button.Background = Frozen(Color.FromArgb(20, 79, 195, 247));
			return button;
		}

		/// <summary>
		/// Builds a regular card: translated title with note, then a body chosen by layout. Any
		/// layout other than Badges or Table, including Problems, is shown as key-value rows.
		/// </summary>
		private UIElement BuildCard(SysCard card)
		{
			StackPanel content = new StackPanel();
			content.Children.Add(BuildCardHeader(T(card.Title), Note(card), card.NoteState));

			UIElement body = card.Layout switch
			{
				ECardLayout.Badges => BuildBadges(card),
				ECardLayout.Table => BuildTable(card),
				_ => BuildKeyValues(card)
			};

			// Длинный список прокручивается внутри карточки, не раздувая плитку.
			// Стиль прокрутки — ресурс ScrollViewerStyle, если он найден.
			if (card.MaxHeight > 0)
			{
				// The right padding keeps the scroll bar off the text. TryFindResource returns
				// null when the style is missing, and the viewer then uses its default style.
				ScrollViewer scroll = new ScrollViewer
				{
					Content = body,
					MaxHeight = card.MaxHeight,
					VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
					HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
					Style = TryFindResource("ScrollViewerStyle") as Style,
					Padding = new Thickness(0, 0, 10, 0)
				};
				body = scroll;
			}

			content.Children.Add(body);

			Border frame = new Border
			{
				Background = CardBackground,
				BorderBrush = CardBorder,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(12),
				Padding = new Thickness(16, 12, 16, 14),
				Margin = new Thickness(0, 0, 0, 14),
				Child = content
			};
			return frame;
		}

		/// <summary>Заголовок карточки и краткая оценка справа.</summary>
		private UIElement BuildCardHeader(string title, string note, EItemState noteState)
		{
			// The title takes the remaining width and the note sizes to its content on the right.
			Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			TextBlock titleBlock = new TextBlock
			{
				Text = title,
				Foreground = TitleBrush,
				FontSize = 11,
				FontWeight = FontWeights.Bold,
				FontFamily = AppFont,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(titleBlock, 0);
			grid.Children.Add(titleBlock);

			if (!string.IsNullOrWhiteSpace(note))
			{
				// The note is cut with an ellipsis at 220 pixels, so a long assessment cannot push
				// the title aside.
				TextBlock noteBlock = new TextBlock
				{
					Text = T(note),
					Foreground = StateBrush(noteState),
					FontSize = 11,
					FontFamily = AppFont,
					VerticalAlignment = VerticalAlignment.Center,
					TextTrimming = TextTrimming.CharacterEllipsis,
					MaxWidth = 220
				};
				Grid.SetColumn(noteBlock, 1);
				grid.Children.Add(noteBlock);
			}

			return grid;
		}

		/// <summary>
		/// Ключ-значение: ключи в одной колонке SharedSizeGroup карточки, значения переносятся.
		/// </summary>
		private UIElement BuildKeyValues(SysCard card)
		{
			StackPanel content = new StackPanel();
			// The scope makes the label column as wide as the widest label in this card only, with
			// each label capped at 150 pixels. Title "CPU / GPU" gives the group name
			// "label_CPU___GPU".
			Grid.SetIsSharedSizeScope(content, true);

			// The prefix keeps the group name from starting with a digit, and other characters than
			// letters and digits become '_', as SharedSizeGroup accepts no others.
			string groupName = "label_" + new string(card.Title.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
			foreach (SysItem item in card.Items)
			{
				Grid row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = groupName });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

				TextBlock label = new TextBlock
				{
					Text = Label(item),
					Foreground = LabelBrush,
					FontSize = 12,
					FontFamily = AppFont,
					TextWrapping = TextWrapping.Wrap,
					MaxWidth = 150,
					Margin = new Thickness(0, 0, 10, 0)
				};
				Grid.SetColumn(label, 0);
				row.Children.Add(label);

				// Uses the RawValues-aware overload, so values the collector already translated
				// are shown as is; Extra is appended after a vertical bar.
				string shown = Value(card, item);
				string text = string.IsNullOrWhiteSpace(item.Extra) ? shown : shown + "  |  " + T(item.Extra);
				TextBlock value = new TextBlock
				{
					Text = text,
					Foreground = StateBrush(item.State),
					FontSize = 12,
					FontFamily = AppFont,
					TextWrapping = TextWrapping.Wrap,
					ToolTip = string.IsNullOrWhiteSpace(item.Hint) ? null : Hint(item)
				};
				Grid.SetColumn(value, 1);
				row.Children.Add(value);

				content.Children.Add(row);
			}

			return content;
		}

		/// <summary>
		/// Бейджи: сетка плашек, в каждой — название и цветная метка значения.
		/// </summary>
		private UIElement BuildBadges(SysCard card)
		{
			// Columns of zero or less become one column, which also keeps the row division from
			// dividing by zero.
			int columns = Math.Max(1, card.Columns);
			Grid grid = new Grid();
			for (int i = 0; i < columns; i++)
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			// Rows round up: 7 items in 3 columns give 3 rows, the last one partly filled.
			int rows = (int)Math.Ceiling(card.Items.Count / (double)columns);
			for (int i = 0; i < rows; i++)
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			for (int i = 0; i < card.Items.Count; i++)
			{
				SysItem item = card.Items[i];

				StackPanel inner = new StackPanel();
				inner.Children.Add(new TextBlock
				{
					// имя переносится, а не обрезается
					Text = Label(item),
					Foreground = ValueBrush,
					FontSize = 11,
					FontFamily = AppFont,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 0, 0, 4)
				});
				// The value sits in a pill tinted with the state colour at low alpha and is
				// written in the full state colour.
				inner.Children.Add(new Border
				{
					Background = StateFill(item.State),
					CornerRadius = new CornerRadius(5),
					Padding = new Thickness(6, 2, 6, 2),
					HorizontalAlignment = HorizontalAlignment.Left,
					Child = new TextBlock { Text = Value(card, item), Foreground = StateBrush(item.State), FontSize = 10, FontFamily = AppFont }
				});

				Border badge = new Border
				{
					BorderBrush = CardBorder,
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(8),
					Padding = new Thickness(8, 6, 8, 7),
					Margin = new Thickness(0, 0, 6, 6),
					Child = inner,
					ToolTip = string.IsNullOrWhiteSpace(item.Hint) ? null : Hint(item)
				};
				// Items fill row by row: with 3 columns, item 4 goes to row 1, column 1.
				Grid.SetColumn(badge, i % columns);
				Grid.SetRow(badge, i / columns);
				grid.Children.Add(badge);
			}

			return grid;
		}

		/// <summary>Таблица-сетка: ячейка в рамке, название слева, значение цветом состояния справа.</summary>
		private UIElement BuildTable(SysCard card)
		{
			// Same grid sizing as the badges: at least one column and rows rounded up.
			int columns = Math.Max(1, card.Columns);
			Grid grid = new Grid();
			for (int i = 0; i < columns; i++)
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			int rows = (int)Math.Ceiling(card.Items.Count / (double)columns);
			for (int i = 0; i < rows; i++)
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			for (int i = 0; i < card.Items.Count; i++)
			{
				SysItem item = card.Items[i];

				// The label takes the remaining width and may wrap; the value sizes to its content
				// and stays on one line.
				Grid inner = new Grid();
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				TextBlock label = new TextBlock
				{
					Text = Label(item),
					Foreground = LabelBrush,
					FontSize = 11,
					FontFamily = AppFont,
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 0, 8, 0)
				};
				Grid.SetColumn(label, 0);
				inner.Children.Add(label);

				string value = string.IsNullOrWhiteSpace(item.Extra) ? Value(item) : Value(item) + "  " + T(item.Extra);
				TextBlock valueBlock = new TextBlock
				{
					Text = value,
					Foreground = StateBrush(item.State),
					FontSize = 10,
					FontFamily = AppFont,
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(8, 0, 0, 0)
				};
				Grid.SetColumn(valueBlock, 1);
				inner.Children.Add(valueBlock);

				Border cell = new Border
				{
					BorderBrush = CardBorder,
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(7),
					Padding = new Thickness(8, 5, 8, 5),
					Margin = new Thickness(0, 0, 6, 5),
					Child = inner,
					ToolTip = string.IsNullOrWhiteSpace(item.Hint) ? null : Hint(item)
				};
				// Cells are placed row by row, index modulo columns for the column and integer
				// division for the row.
				Grid.SetColumn(cell, i % columns);
				Grid.SetRow(cell, i / columns);
				grid.Children.Add(cell);
			}

			return grid;
		}

		// --------------------------------------------------------------
		// Оценка высоты карточки для раскладки по колонкам;
		// прокручиваемая карточка не выше MaxHeight.

		private static double EstimateHeight(SysCard card)
		{
			// Returns fixed pixel guesses, not measurements. Badges count 58 per row and tables 32
			// per row, while key-value cards count 21 per item regardless of Columns.
			int columns = Math.Max(1, card.Columns);
			double rows = Math.Ceiling(card.Items.Count / (double)columns);
			double body = card.Layout switch
			{
				ECardLayout.Badges => rows * 58,
				ECardLayout.Table => rows * 32,
				_ => card.Items.Count * 21
			};
			// A scrolling card cannot be taller than MaxHeight. Ten key-value items with MaxHeight
			// 150 give min(210,150) = 150.
			if (card.MaxHeight > 0)
				body = Math.Min(body, card.MaxHeight);
			// 56 covers header, padding and bottom margin. Seven badges in 3 columns give 3 × 58 +
			// 56 = 230.
			return body + 56;
		}

		#region Кнопки страницы

		/// <summary>
		/// The font is looked up in resources on every access.
		/// </summary>
		private FontFamily AppFont => TryFindResource("AppFont") as FontFamily;

		private void sysinfo_back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Back has no busy check, so it still works during a check.
			BackRequested?.Invoke();
		}

		private void sysinfo_refresh_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clicks while busy are ignored, so a new check cannot start while one is running.
			if (!sysinfo_refresh_button.IsEnabled)
				return;
			RefreshRequested?.Invoke();
		}

		private void sysinfo_copy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Copy and save are likewise ignored while SetBusy has disabled them.
			if (!sysinfo_copy_button.IsEnabled)
				return;
			CopyRequested?.Invoke();
		}

		private void sysinfo_save_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!sysinfo_save_button.IsEnabled)
				return;
			SaveRequested?.Invoke();
		}

		#endregion
	}
}
