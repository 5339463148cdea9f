/*
 * Event handlers for the main window's account and dialog interactions: hover styling, email
 * binding, password change, password show/hide toggles, the product instruction viewer and opening
 * the key activation dialog. Dialog panels are opened through ShowMessageBlock, and every close
 * path here calls HideElement(messagebox). The email and password forms validate input locally,
 * call Api, update the shown state, show a toast and then await UpdateDatas. Each password field
 * pairs a PasswordBox with a plain TextBox; the eye toggle switches which one is visible and
 * copies the text across, and the send handler reads whichever is visible. The instruction viewer
 * stores a do-not-show-again id and a one-shot close callback, and both of its buttons consume
 * them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Cls;

namespace Launcher;

public partial class Main : Window
{
    /// <summary>
    /// Restores the resting look for two kinds of close control: for a Grid, the first Ellipse gets
    /// the cached fill and the first Image returns to half opacity; for a Border, only the
    /// background changes. Other sender types are ignored.
    /// </summary>
    private void closemessage_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Grid grid)
        {
            var ellipse = grid.Children.OfType<Ellipse>().FirstOrDefault();
            if (ellipse != null) ellipse.Fill = CachedBrushes.WhiteA0A;

            var image = grid.Children.OfType<Image>().FirstOrDefault();
            if (image != null) image.Opacity = 0.5;
        }
        else if (sender is Border border)
        {
            border.Background = CachedBrushes.WhiteA0A;
        }
    }

    private void closemessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideElement(messagebox);
    }

    private void email_textblock_MouseEnter(object sender, MouseEventArgs e)
    {
        var tb = sender as TextBlock;
        ChangeForeground(tb!, Color.FromRgb(219, 219, 219));
    }

    private void email_textblock_MouseLeave(object sender, MouseEventArgs e)
    {
        var tb = sender as TextBlock;
        ChangeForeground(tb!, Color.FromRgb(173, 173, 173));
    }

    /// <summary>
    /// Clears the textbox before opening the panel so a previous attempt's text is not shown again.
    /// </summary>
    private void email_textblock_MouseDown(object sender, MouseButtonEventArgs e)
    {
        setemail_textbox.Text = "";
        ShowMessageBlock(changemail_panel, false);
    }

    private async void setemail_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The preview handler returns early when the sender is a Border that is not under the
        // pointer. A sender that is not a Border skips this check.
        if (sender is Border b && !b.IsMouseOver) return;

        try
        {
            var email = setemail_textbox.Text.Trim();

            // Trim runs first, so input made only of spaces counts as empty.
            if (email == "")
            {
                Message(Dictionary.GetValue("Укажите Email"!, Language), 2500);
                return;
            }

            if (!email.Contains("@") || email.LastIndexOf('.') < email.LastIndexOf('@'))
            {
                Message(Dictionary.GetValue("Неправильный формат Email"!, Language), 2500);
                return;
            }

            ShowLoader();
            var tryChangeMail = await Api.ChangeEmail(email);

            // The loader is hidden on both branches, before the toast on failure and before the UI
            // update on success.
            if (!tryChangeMail.Success)
            {
                HideLoader();
                ShowToast(tryChangeMail.ErrorText, ToastType.Error, 3000);
                return;
            }

            HideLoader();

            // The visible value and button caption change only after the API reports success, so a
            // failed call leaves the old email on screen.
            security_email_value.Text = email;
            security_email_value.Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221));
            bindemail_button.Text = Dictionary.GetValue("Изменить"!, Language);
            HideElement(messagebox);
            await Task.Delay(300);
            ShowToast(Dictionary.GetValue("Email привязан"!, Language), ToastType.Success, 3000);

            // This refresh runs inside the try, so an exception from it is reported with the
            // generic error toast even though the email change already succeeded.
            await UpdateDatas();
        }
        catch (Exception)
        {
            HideLoader();
            ShowToast(Dictionary.GetValue("Произошла ошибка"!, Language), ToastType.Error, 3000);
        }
    }

    private void setemail_textbox_TextChanged(object sender, TextChangedEventArgs e)
    {
        setemail_placeholder.Visibility = string.IsNullOrEmpty(setemail_textbox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resets all three fields to an empty, masked state: PasswordBoxes shown, plain TextBoxes
    /// hidden, eyes closed and errors cleared. This keeps the visibility check in the send handler
    /// consistent with the eye icons.
    /// </summary>
    private void changepassword_button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        changepassword_currentbox.Password = "";
        changepassword_textbox.Password = "";
        changepasswordconfirm_textblock.Password = "";
        currentpw_visible.Text = "";
        newpw_visible.Text = "";
        confirmpw_visible.Text = "";

        changepassword_currentbox.Visibility = Visibility.Visible;
        changepassword_textbox.Visibility = Visibility.Visible;
        changepasswordconfirm_textblock.Visibility = Visibility.Visible;
        currentpw_visible.Visibility = Visibility.Collapsed;
        newpw_visible.Visibility = Visibility.Collapsed;
        confirmpw_visible.Visibility = Visibility.Collapsed;

        if (currentpw_eye.Child is Viewbox vb1) SetEyeIcon(vb1, false);
        if (newpw_eye.Child is Viewbox vb2) SetEyeIcon(vb2, false);
        if (confirmpw_eye.Child is Viewbox vb3) SetEyeIcon(vb3, false);

        ClearPasswordErrors();
        ShowMessageBlock(changepassword_panel, false);
    }

    private async void changepassword_sendbutton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Setting Password below raises PasswordChanged, which calls ClearPasswordErrors again.
        // That is harmless because no error has been set yet at that point.
        if (sender is Border b && !b.IsMouseOver) return;

        ClearPasswordErrors();

        // While a field is revealed, edits go only to its TextBox. Copying the text back into the
        // PasswordBox lets the rest of the method read every field from the PasswordBoxes.
        if (currentpw_visible.Visibility == Visibility.Visible)
            changepassword_currentbox.Password = currentpw_visible.Text;
        if (newpw_visible.Visibility == Visibility.Visible)
            changepassword_textbox.Password = newpw_visible.Text;
        if (confirmpw_visible.Visibility == Visibility.Visible)
            changepasswordconfirm_textblock.Password = confirmpw_visible.Text;

        // Values are trimmed before any check and before hashing, so " secret123 " is checked and
        // hashed as "secret123".
        var currentPw = changepassword_currentbox.Password.Trim();
        var newPw = changepassword_textbox.Password.Trim();
        var confirmPw = changepasswordconfirm_textblock.Password.Trim();

        // Checks run in a fixed order and each one returns on failure, so only the first failing
        // field shows an error. The order is: current empty, current hash mismatch, new empty, new
        // shorter than 8, confirm empty, confirm mismatch, new equal to current.
        if (string.IsNullOrEmpty(currentPw))
        {
            ShowFieldError(currentpw_error, changepassword_currentbox_border, Dictionary.GetValue("Введите текущий пароль"!, Language));
            return;
        }

        var currentMd5 = Cls.Any.Functions.Md5(currentPw);
        // The current password is verified locally by comparing its Md5 with the hash stored in
        // Settings, before any API call is made.
        if (currentMd5 != Settings.Instance.Password)
        {
            ShowFieldError(currentpw_error, changepassword_currentbox_border, Dictionary.GetValue("Неверный текущий пароль"!, Language));
            return;
        }

        if (string.IsNullOrEmpty(newPw))
        {
            ShowFieldError(newpw_error, changepassword_textbox_border, Dictionary.GetValue("Введите новый пароль"!, Language));
            return;
        }
        // The length is counted after trimming, so "1234567 " has 7 characters and is rejected.
        if (newPw.Length < 8)
        {
            ShowFieldError(newpw_error, changepassword_textbox_border, Dictionary.GetValue("Минимум 8 символов"!, Language));
            return;
        }

        if (string.IsNullOrEmpty(confirmPw))
        {
            ShowFieldError(confirmpw_error, changepasswordconfirm_textblock_border, Dictionary.GetValue("Повторно введите пароль"!, Language));
            return;
        }
        if (newPw != confirmPw)
        {
            ShowFieldError(confirmpw_error, changepasswordconfirm_textblock_border, Dictionary.GetValue("Пароли не совпадают"!, Language));
            return;
        }

        if (newPw == currentPw)
        {
            ShowFieldError(newpw_error, changepassword_textbox_border, Dictionary.GetValue("Новый пароль должен отличаться"!, Language));
            return;
        }

        try
        {
            // The server receives the Md5 of the new password, not the plain text. No loader is
            // shown during this call.
            var result = await Api.ChangePassword(Cls.Any.Functions.Md5(newPw));
            if (result.Success)
            {
                // The stored hash is updated and saved only on success, so the next change must
                // verify against the new password.
                Settings.Instance.Password = Cls.Any.Functions.Md5(newPw);
                Settings.Instance.Save();
                HideElement(messagebox);
                await Task.Delay(300);
                ShowToast(Dictionary.GetValue("Пароль изменен"!, Language), ToastType.Success, 3000);
                await UpdateDatas();
            }
            else
            {
                ShowToast(result.ErrorText, ToastType.Error, 3000);
            }
        }
        catch (Exception)
        {
            ShowToast(Dictionary.GetValue("Произошла ошибка"!, Language), ToastType.Error, 3000);
        }
    }

    /// <summary>
    /// Marks one field as invalid by setting the error text and giving its border a translucent red
    /// brush. ClearPasswordErrors undoes this.
    /// </summary>
    private void ShowFieldError(TextBlock errorBlock, Border fieldBorder, string message)
    {
        errorBlock.Text = message;
        errorBlock.Visibility = Visibility.Visible;
        fieldBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(77, 255, 0, 70));
    }

    /// <summary>
    /// Hides all three error lines and resets all three borders to the faint white default. It is
    /// called from every password and text change handler, so an error disappears as soon as the
    /// user edits any field.
    /// </summary>
    private void ClearPasswordErrors()
    {
        currentpw_error.Visibility = Visibility.Collapsed;
        newpw_error.Visibility = Visibility.Collapsed;
        confirmpw_error.Visibility = Visibility.Collapsed;
        changepassword_currentbox_border.BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
        changepassword_textbox_border.BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
        changepasswordconfirm_textblock_border.BorderBrush = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
    }

    /// <summary>
    /// A single handler serves all three eye buttons. It matches the sender by reference to find
    /// its PasswordBox and TextBox pair, and ignores any other Border.
    /// </summary>
    private void TogglePasswordVisibility(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border eyeBorder) return;

        PasswordBox pwBox;
        TextBox visibleBox;

        if (eyeBorder == currentpw_eye) { pwBox = changepassword_currentbox; visibleBox = currentpw_visible; }
        else if (eyeBorder == newpw_eye) { pwBox = changepassword_textbox; visibleBox = newpw_visible; }
        else if (eyeBorder == confirmpw_eye) { pwBox = changepasswordconfirm_textblock; visibleBox = confirmpw_visible; }
        else return;

        // The current mode is inferred from which control is visible rather than from a stored
        // flag. The reset in changepassword_button_MouseLeftButtonDown keeps the two in step.
        bool currentlyHidden = pwBox.Visibility == Visibility.Visible;
        var eyeViewbox = eyeBorder.Child as Viewbox;

        if (currentlyHidden)
        {
            // The text is copied before the swap in each direction so the newly shown control
            // holds the same value. Without this, revealing would show an empty box and hiding
            // would lose the edits.
            visibleBox.Text = pwBox.Password;
            pwBox.Visibility = Visibility.Collapsed;
            visibleBox.Visibility = Visibility.Visible;
            visibleBox.Focus();
            // Moves the caret to the end so typing continues after the revealed text rather than
            // at position 0.
            visibleBox.CaretIndex = visibleBox.Text.Length;
            if (eyeViewbox != null) SetEyeIcon(eyeViewbox, true);
        }
        else
        {
            pwBox.Password = visibleBox.Text;
            visibleBox.Visibility = Visibility.Collapsed;
            pwBox.Visibility = Visibility.Visible;
            pwBox.Focus();
            if (eyeViewbox != null) SetEyeIcon(eyeViewbox, false);
        }

        // Marks the click as handled so it does not continue routing to parent elements.
        e.Handled = true;
    }

    /// <summary>
    /// Recolors only the Path children of the icon canvas. In the icons built by SetEyeIcon, the
    /// Ellipse pupil and the Line lashes are not Paths, so they keep their gray stroke on hover.
    /// </summary>
    private void EyeToggle_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            if (b.Child is Viewbox vb && vb.Child is Canvas c)
            {
                foreach (var child in c.Children)
                    if (child is System.Windows.Shapes.Path p)
                        p.Stroke = new SolidColorBrush(Color.FromRgb(252, 166, 63));
            }
        }
    }

    private void EyeToggle_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.Background = Brushes.Transparent;
            if (b.Child is Viewbox vb && vb.Child is Canvas c)
            {
                foreach (var child in c.Children)
                    if (child is System.Windows.Shapes.Path p)
                        p.Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            }
        }
    }

    /// <summary>
    /// Builds a new 24x24 canvas on each call and replaces the Viewbox child. This discards any
    /// hover colors applied to the previous canvas, so a toggle made while hovering shows the gray
    /// icon until the next MouseEnter.
    /// </summary>
    private void SetEyeIcon(Viewbox vb, bool isOpen)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        var brush = new SolidColorBrush(Color.FromRgb(85, 85, 85));

        if (isOpen)
        {
            // Открытый глаз: контур линзы + зрачок-колечко
            var upper = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M2,12 Q6,5 12,5 Q18,5 22,12 Q18,19 12,19 Q6,19 2,12 Z"),
                Stroke = brush, StrokeThickness = 1.5, Fill = Brushes.Transparent, StrokeLineJoin = PenLineJoin.Round
            };
            // The 8x8 ring placed at (8,8) and the 4x4 dot placed at (10,10) share the center
            // (12,12), the middle of the 24x24 canvas.
            var pupil = new System.Windows.Shapes.Ellipse
            {
                Width = 8, Height = 8, Stroke = brush, StrokeThickness = 1.5, Fill = Brushes.Transparent
            };
            Canvas.SetLeft(pupil, 8); Canvas.SetTop(pupil, 8);

            var inner = new System.Windows.Shapes.Ellipse
            {
                Width = 4, Height = 4, Fill = brush
            };
            Canvas.SetLeft(inner, 10); Canvas.SetTop(inner, 10);

            canvas.Children.Add(upper);
            canvas.Children.Add(pupil);
            canvas.Children.Add(inner);
        }
        else
        {
            // Закрытый глаз: дуга + ресницы
            var arc = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M3,12 Q7,17 12,17 Q17,17 21,12"),
                Stroke = brush, StrokeThickness = 1.5, Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            // The five lashes are mirrored around x=12: the pairs (6,18), (9,15) and (12) match
            // offsets of ±6 and ±3, and the center lash is vertical.
            var lash1 = new System.Windows.Shapes.Line
            {
                X1 = 6, Y1 = 15, X2 = 5, Y2 = 18,
                Stroke = brush, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            var lash2 = new System.Windows.Shapes.Line
            {
                X1 = 9, Y1 = 16.5, X2 = 8.5, Y2 = 19.5,
                Stroke = brush, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            var lash3 = new System.Windows.Shapes.Line
            {
                X1 = 12, Y1 = 17, X2 = 12, Y2 = 20,
                Stroke = brush, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            var lash4 = new System.Windows.Shapes.Line
            {
                X1 = 15, Y1 = 16.5, X2 = 15.5, Y2 = 19.5,
                Stroke = brush, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            var lash5 = new System.Windows.Shapes.Line
            {
                X1 = 18, Y1 = 15, X2 = 19, Y2 = 18,
                Stroke = brush, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };

            canvas.Children.Add(arc);
            canvas.Children.Add(lash1);
            canvas.Children.Add(lash2);
            canvas.Children.Add(lash3);
            canvas.Children.Add(lash4);
            canvas.Children.Add(lash5);
        }

        vb.Child = canvas;
    }

    /// <summary>
    /// Keeps each placeholder in step with the revealed TextBox, in the same way as the
    /// PasswordChanged handlers below do for the masked boxes.
    /// </summary>
    private void PasswordVisibleField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb) return;

        if (tb == currentpw_visible)
            changepassword_currentbox_placeholder.Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        else if (tb == newpw_visible)
            changepassword_textbox_placeholder.Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        else if (tb == confirmpw_visible)
            changepasswordconfirm_textblock_placeholder.Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        ClearPasswordErrors();
    }

    /// <summary>
    /// This also fires when Password is set from code, such as in the reset, the eye toggle and the
    /// send sync, so the placeholder follows those changes too.
    /// </summary>
    private void changepassword_currentbox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        changepassword_currentbox_placeholder.Visibility = changepassword_currentbox.Password.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        ClearPasswordErrors();
    }

    private void changepassword_textbox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        changepassword_textbox_placeholder.Visibility = changepassword_textbox.Password.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        ClearPasswordErrors();
    }

    private void changepasswordconfirm_textblock_PasswordChanged(object sender, RoutedEventArgs e)
    {
        changepasswordconfirm_textblock_placeholder.Visibility = changepasswordconfirm_textblock.Password.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        ClearPasswordErrors();
    }

    /// <summary>
    /// Highlights the first Rectangle inside the Grid. MouseLeave sets its opacity back from 0.35
    /// to 0.2.
    /// </summary>
    private void description_refcode_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Grid grid)
        {
            var rect = grid.Children.OfType<Rectangle>().FirstOrDefault();
            if (rect != null) ChangeOpacity(rect, 0.35);
        }
    }

    private void description_refcode_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Grid grid)
        {
            var rect = grid.Children.OfType<Rectangle>().FirstOrDefault();
            if (rect != null) ChangeOpacity(rect, 0.2);
        }
    }

    private void description_refcode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        descriptionwindow_textblock.Text = Dictionary.GetValue("За приведенного юзера вы получите 10% от суммы его первой покупки на вас счет в бустере"!, Language);
        ShowMessageBlock(descriptionwindow_panel, false);
    }

    private void descriptionwindow_accept_buton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideElement(messagebox);
    }

    private void showsmallinstruction_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when there is no current product or its instruction text is blank.
        if (ShowedProduct == null || string.IsNullOrWhiteSpace(ShowedProduct.Instruction)) return;
        ShowInstructionSmall(ShowedProduct.Instruction);
    }

    // dnsaId: опциональный id для DNSA. Если не задан, формируется как instruction_{product.Id}.
    // onClosed: callback вызывается после закрытия.
    private void ShowInstructionSmall(string instruction)
    {
        ShowInstructionSmall(instruction, null, false, null);
    }

    /// <summary>
    /// The old rendered content is cleared first so instructions do not stack across calls.
    /// </summary>
    private void ShowInstructionSmall(string instruction, string? dnsaId, bool showAcceptButton, Action? onClosed)
    {
        instructionContentPanel.Children.Clear();
        var rendered = InstructionRenderer.Render(instruction, Language);
        instructionContentPanel.Children.Add(rendered);

        // An explicit id wins over the product id. For example, with no dnsaId and a product whose
        // Id is 42, the id becomes "instruction_42". When there is neither, LastShowedAgainId
        // keeps its previous value.
        if (!string.IsNullOrEmpty(dnsaId))
            LastShowedAgainId = dnsaId;
        else if (ShowedProduct != null)
            LastShowedAgainId = $"instruction_{ShowedProduct.Id}";

        do_not_show_again_PIP.Visibility = Visibility.Visible;
        // The checkbox starts unchecked on each show, so a choice made earlier does not carry over
        // to this instruction.
        do_not_show_again_PIP.Checked = false;
        do_not_show_again_PIP.Text = Dictionary.GetValue("Не показывать больше"!, Language);

        // Exactly one of the accept and close buttons is visible, and both run the same close
        // logic.
        if (showAcceptButton)
        {
            productinstruction_acceptbutton.Visibility = Visibility.Visible;
            productinstruction_closebutton.Visibility = Visibility.Collapsed;
        }
        else
        {
            productinstruction_acceptbutton.Visibility = Visibility.Collapsed;
            productinstruction_closebutton.Visibility = Visibility.Visible;
        }

        // Overwrites any callback that was still pending, so only the most recent caller's
        // onClosed runs.
        _pendingInstructionAfterClose = onClosed;
        ShowMessageBlock(productinstruction_panel, false);
    }

    /// <summary>
    /// The field is cleared before the call, so the callback runs at most once. If the callback
    /// opens another instruction, the new callback it stores is not wiped out.
    /// </summary>
    private void InvokePendingInstructionAfterClose()
    {
        var action = _pendingInstructionAfterClose;
        _pendingInstructionAfterClose = null;
        action?.Invoke();
    }

    private async void productinstruction_acceptbutton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The id is recorded only when the checkbox is visible and checked and the id is not
        // blank.
        if (do_not_show_again_PIP.Visibility == Visibility.Visible &&
            do_not_show_again_PIP.Checked &&
            !string.IsNullOrWhiteSpace(LastShowedAgainId))
        {
            AddDoNotShowAgainAction(LastShowedAgainId);
        }

        // The dialog is hidden before the callback runs, so a callback that opens another panel is
        // not closed by this hide.
        HideElement(messagebox);
        InvokePendingInstructionAfterClose();
    }

    private void productinstruction_closebutton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (do_not_show_again_PIP.Visibility == Visibility.Visible &&
            do_not_show_again_PIP.Checked &&
            !string.IsNullOrWhiteSpace(LastShowedAgainId))
        {
            AddDoNotShowAgainAction(LastShowedAgainId);
        }

        HideElement(messagebox);
        InvokePendingInstructionAfterClose();
    }

    private void productinstruction_viewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scrolls by the raw wheel delta in pixels, and subtracts it because a positive delta
        // means the wheel moved up. For example, an offset of 300 and a delta of 120 give 180.
        productinstruction_scrollviewer.ScrollToVerticalOffset(
            productinstruction_scrollviewer.VerticalOffset - e.Delta);
    }

    // --- Активация ключа ---

    private void activatekey_open_button_MouseEnter(object sender, MouseEventArgs e)
    {
        activatekey_open_button.Background = CachedBrushes.DarkBgHover;
        activatekey_open_button.BorderBrush = CachedBrushes.OrangeA80;
    }

    private void activatekey_open_button_MouseLeave(object sender, MouseEventArgs e)
    {
        activatekey_open_button.Background = CachedBrushes.DarkBg;
        activatekey_open_button.BorderBrush = CachedBrushes.OrangeA4D;
    }

    /// <summary>
    /// Returns the dialog to its input state each time it opens. It hides the success and error
    /// views, clears the key text and resets the success flag and product snapshot before
    /// UpdateActivateKeyButton runs, so the button reflects the empty input.
    /// </summary>
    private void activatekey_open_button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border b && !b.IsMouseOver) return;

        activatekey_input_state.Visibility = Visibility.Visible;
        activatekey_success_state.Visibility = Visibility.Collapsed;
        activatekey_error_state.Visibility = Visibility.Collapsed;
        activatekey_textbox.Text = "";
        _activateKeySuccess = false;
        _activatedKeyProductSnapshot = null;
        UpdateActivateKeyButton();

        ShowMessageBlock(activatekey_panel, false);
    }
}
