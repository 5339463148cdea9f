// Stand-in for the MdXaml package, which no package registry here serves. It keeps MdXaml's names
// (MarkdownScrollViewer with Markdown and MarkdownStyle, MarkdownStyle.SasabuneStandard) for the
// members the launcher uses, and renders the Markdown through the Markdig.Wpf package.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Markdig;
using Markdig.Wpf;

namespace MdXaml
{
    /// <summary>Shows its Markdown text as a scrollable FlowDocument.</summary>
    public class MarkdownScrollViewer : FlowDocumentScrollViewer
    {
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseSupportedExtensions().Build();

        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
            nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer), new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty MarkdownStyleProperty = DependencyProperty.Register(
            nameof(MarkdownStyle), typeof(Style), typeof(MarkdownScrollViewer), new PropertyMetadata(null, OnSourceChanged));

        public MarkdownScrollViewer()
        {
            IsToolBarVisible = false;
            // Markdig.Wpf renders links as Hyperlinks bound to this command; they open in the browser.
            CommandBindings.Add(new CommandBinding(Commands.Hyperlink, (_, e) =>
            {
                if (e.Parameter is string url)
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }));
        }

        public string? Markdown
        {
            get => (string?)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        /// <summary>A FlowDocument style applied to the rendered document.</summary>
        public Style? MarkdownStyle
        {
            get => (Style?)GetValue(MarkdownStyleProperty);
            set => SetValue(MarkdownStyleProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (MarkdownScrollViewer)d;
            FlowDocument document = Markdig.Wpf.Markdown.ToFlowDocument(viewer.Markdown ?? "", Pipeline);
            if (viewer.MarkdownStyle != null)
                document.Style = viewer.MarkdownStyle;
            viewer.Document = document;
        }
    }

    /// <summary>Document styles for MarkdownScrollViewer.MarkdownStyle.</summary>
    public static class MarkdownStyle
    {
        /// <summary>Light text on the launcher's dark cards, no page padding, 14 px body text.</summary>
        public static Style SasabuneStandard { get; } = CreateStandard();

        private static Style CreateStandard()
        {
            var foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            foreground.Freeze();
            var style = new Style(typeof(FlowDocument));
            style.Setters.Add(new Setter(FlowDocument.PagePaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FlowDocument.FontSizeProperty, 14d));
            style.Setters.Add(new Setter(FlowDocument.ForegroundProperty, foreground));
            style.Setters.Add(new Setter(FlowDocument.TextAlignmentProperty, TextAlignment.Left));
            style.Seal();
            return style;
        }
    }
}
