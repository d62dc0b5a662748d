/*
 * Builds a right-aligned OK/Cancel row for a window. OK runs the given action and then closes the
 * window with a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Acad_Tool
{
    // OK/Cancel row shared by the code-only dialogs
    internal static class DialogButtons
    {
        public static Panel Create(Window window, Action onOk)
        {
            Button ok = new Button { Content = "OK", IsDefault = true, Width = 75, Margin = new Thickness(5) };
            ok.Click += (s, e) =>
            {
                // onOk runs first because setting DialogResult closes a window shown with
                // ShowDialog. If onOk throws, DialogResult is never set and the window stays open.
                onOk();
                window.DialogResult = true;
            };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Width = 75, Margin = new Thickness(5) };
            cancel.Click += (s, e) => window.DialogResult = false;

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            return row;
        }
    }
}
