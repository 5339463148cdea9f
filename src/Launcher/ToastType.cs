/*
 * Kinds of toast notification: success, error or information.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher
{
    public enum ToastType
    {
        Success,
        Error,
        Info,
    }
}
