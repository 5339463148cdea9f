/*
 * Shows a six-character code with copy and edit buttons, and the host supplies localized text,
 * storage and copy notifications through events. In copy mode the code sits in a TextBlock. Edit
 * swaps in a TextBox whose input is filtered to uppercase letters and digits. Save hands the code
 * to the TrySaveRefCode handler and returns to copy mode only when that handler reports true. Copy
 * puts the text on the clipboard and shows a temporary confirmation label for two seconds.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Launcher.components
{
    /// <summary>
    /// Логика взаимодействия для CCopyText.xaml
    /// </summary>
    public partial class CCopyText : UserControl
    {
        /// <summary>
        /// Matches any character that is not an uppercase Latin letter or digit. Input is
        /// uppercased first, so lowercase letters survive and only other characters are removed.
        /// </summary>
        private static readonly Regex _refCodeRegex = new Regex("[^A-Z0-9]", RegexOptions.Compiled);

        public delegate string GetLangValue(string key);
        public event GetLangValue GetDictionaryValue;
        public delegate void TextCopiedEvent();
        public event TextCopiedEvent TextCopied;
        public delegate Task<bool> TrySaveRefCodeEvent(string value);
        public event TrySaveRefCodeEvent TrySaveRefCode;

        public enum CStatus { 
            Copy, Edit
        }
        public string RefCode
        {
            get { return text_.GetValue(TextBlock.TextProperty).ToString(); }
            set
            {
                text_.SetValue(TextBlock.TextProperty, value);
            }
        }
        /// <summary>
        /// SetStatus reads this field, so handlers assign it before calling SetStatus.
        /// </summary>
        public CStatus Status = CStatus.Copy;
        public bool CanChangeStatus = true;

        public CCopyText()
        {
            InitializeComponent();
        }
        public void SetCopyButtonText(string text)
        {
            if (copyButtonText_ != null) copyButtonText_.Text = text;
        }
        public void SetSaveButtonText(string text)
        {
            if (saveButtonText_ != null) saveButtonText_.Text = text;
        }
        /// <summary>
        /// Returns an empty string when no handler is subscribed; callers treat empty as "use the
        /// fallback".
        /// </summary>
        private string GetValue(string value){
            string result = "";
            if(this.GetDictionaryValue != null){
                result = this.GetDictionaryValue.Invoke(value);
            }
            return result;
        }

        /// <summary>
        /// Applies the layout for the current Status. A call made while the previous 200 ms switch
        /// is still pending returns without changing anything.
        /// </summary>
        private async void SetStatus(){
            if (!CanChangeStatus) return;
            CanChangeStatus = false;
            if (Status == CStatus.Copy){
                text_.Visibility = Visibility.Visible;
                input_.Visibility = Visibility.Collapsed;
                // Zero height plus Collapsed keeps the hidden TextBox from taking space.
                input_.Height = 0;
                copyButton_.Visibility = Visibility.Visible;
                editButton_.Visibility = Visibility.Visible;
                saveButton_.Visibility = Visibility.Collapsed;
                cancelButton_.Visibility = Visibility.Collapsed;
                await Task.Delay(200);
            }
            else {
                text_.Visibility = Visibility.Collapsed;
                input_.Visibility = Visibility.Visible;
                // NaN restores automatic height for edit mode.
                input_.Height = double.NaN;
                // Editing starts from the currently shown code.
                input_.Text = text_.Text;
                copyButton_.Visibility = Visibility.Collapsed;
                editButton_.Visibility = Visibility.Collapsed;
                saveButton_.Visibility = Visibility.Visible;
                cancelButton_.Visibility = Visibility.Visible;
                await Task.Delay(200);
                // Focus is requested only after the delay, once the TextBox has been made visible.
                input_.Focus();
                // Places the caret after the last character.
                input_.SelectionStart = input_.Text.Length;
            }
            CanChangeStatus = true;
        }

        private void edit__PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Status = CStatus.Edit;
            this.SetStatus();
        }

        private void cancel__PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Status = CStatus.Copy;
            this.SetStatus();
        }

        private bool _copied = false;
        private async void copy__PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Blocks repeated copies while the two-second confirmation is showing.
            if (_copied) return;
            _copied = true;

            Clipboard.SetText(this.text_.GetValue(TextBlock.TextProperty).ToString());
            this.TextCopied?.Invoke();

            TextBlock? copyBtn = copyButtonText_;
            // Falls back to a TextBlock placed directly inside the copy button when the named
            // label is absent.
            if (copyBtn == null && copyButton_?.Child is TextBlock tb) copyBtn = tb;

            if (copyBtn != null)
            {
                string originalText = copyBtn.Text;

                string copiedText = this.GetValue("Скопировано");
                // For example, a handler result of "Copied" gives "✓ Copied!"; an empty result
                // uses Dictionary.GetValue with the current settings language instead.
                copyBtn.Text = "✓ " + (string.IsNullOrEmpty(copiedText) ? Dictionary.GetValue("Скопировано", global::Cls.Settings.Instance.Language) + "!" : copiedText + "!");
                copyBtn.Foreground = new SolidColorBrush(Color.FromRgb(62, 176, 93));

                await Task.Delay(2000);

                copyBtn.Text = originalText;
                // Resets to a fixed color rather than the foreground in place before the click.
                copyBtn.Foreground = new SolidColorBrush(Color.FromRgb(252, 166, 63));
            }
            _copied = false;
        }

        private async void save__PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.TrySaveRefCode == null) return;
            // Repeats the uppercase, trim and six-character limit, so the code sent matches what
            // TextChanged allows.
            string code_ = this.input_.Text.ToUpper().Trim();
            if (code_.Length > 6) code_ = code_.Substring(0, 6);

            // On false the control stays in edit mode with the input unchanged.
            bool changed_ = await this.TrySaveRefCode.Invoke(code_);

            if (changed_) {
                this.text_.Text = code_;
                this.Status = CStatus.Copy;
                this.SetStatus();
            }
        }

        private void input__TextChanged(object sender, TextChangedEventArgs e)
        {
            // For example, "ab-12345" becomes "AB-12345" and then "AB12345", which is cut to
            // "AB1234".
            string new_text_ = _refCodeRegex.Replace(this.input_.Text.ToUpper().Trim(), "");
            if (new_text_.Length > 6) new_text_ = new_text_.Substring(0, 6);

            // Assigning Text raises TextChanged again; the second pass yields the same string, so
            // this check stops the recursion.
            if (this.input_.Text != new_text_)
            {
                this.input_.Text = new_text_;
                // Replacing the text moves the caret, so it is put back at the end.
                this.input_.SelectionStart = this.input_.Text.Length;
            }
        }

        /// <summary>
        /// Fades the element's opacity to the given value over 200 ms with an ease-out curve.
        /// </summary>
        public void ChangeOpacity(UIElement element, double opacity) {
            Duration duration = new Duration(TimeSpan.FromMilliseconds(200));
            PowerEase animEase = new PowerEase { EasingMode = EasingMode.EaseOut };

            DoubleAnimation animation = new DoubleAnimation(opacity, duration);
            animation.EasingFunction = animEase;
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void CopyButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Border border) return;
            border.Background = new SolidColorBrush(Color.FromRgb(42, 44, 48));
            // On hover the border gets a more opaque tint (alpha 128, down to 77 on leave).
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 252, 166, 63));
        }

        private void CopyButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Border border) return;
            border.Background = new SolidColorBrush(Color.FromRgb(34, 36, 40));
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 252, 166, 63));
        }
        private void EditButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not Border border) return;
            border.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            // The edit and cancel buttons share these handlers; any border other than editButton_
            // is treated as the cancel button.
            Path icon = sender as Border == editButton_ ? editIcon_ : cancelIcon_;
            icon.Fill = new SolidColorBrush(Color.FromRgb(252, 166, 63));
        }

        private void EditButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is not Border border) return;
            border.Background = Brushes.Transparent;
            Path icon = sender as Border == editButton_ ? editIcon_ : cancelIcon_;
            // Resets the icon fill to grey when the pointer leaves.
            icon.Fill = new SolidColorBrush(Color.FromRgb(170, 170, 170));
        }
    }
}
