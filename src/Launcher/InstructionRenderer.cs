using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MdXaml;

namespace Launcher
{
    /// <summary>Turns a product's Markdown instruction into an element for the instruction panel.</summary>
    public static class InstructionRenderer
    {
        /// <summary>
        /// The viewer does not scroll by itself: the instruction panel's own ScrollViewer does.
        /// lang becomes the document's xml:lang, which WPF uses for font fallback (Chinese glyphs)
        /// and hyphenation.
        /// </summary>
        public static UIElement Render(string instruction, Dictionary.ELang lang) => new MarkdownScrollViewer
        {
            MarkdownStyle = MarkdownStyle.SasabuneStandard,
            Markdown = instruction,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Language = XmlLanguage.GetLanguage(lang switch
            {
                Dictionary.ELang.En => "en-US",
                Dictionary.ELang.Zh => "zh-CN",
                _ => "ru-RU"
            })
        };
    }
}
