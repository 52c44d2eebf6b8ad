using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace TorneRex
{
    /// <summary>
    /// Shows a modal confirmation box with two buttons. The left button runs the optional action
    /// and then closes the box, and the right button only closes it.
    /// </summary>
    public static class ConfirmDialog
    {
        public static void OpenMessageBox(
            Action? action,
            string message,
            string title,
            string actionLeftButtonName = "Так",
            string closeRightButtonName = "Нi",
            double? width = null,
            double? height = null)
        {
            var contentTextBlock = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            };

            var messageBox = new Wpf.Ui.Controls.MessageBox
            {
                ButtonLeftName = actionLeftButtonName,
                ButtonRightName = closeRightButtonName,
                Title = title,
                Content = contentTextBlock
            };
            // The action runs before Close, so it executes while the dialog is still open. With a
            // null action this button behaves like the right one.
            RoutedEventHandler leftBtnHandler = (_, _) =>
            {
                action?.Invoke();
                messageBox.Close();
            };

            RoutedEventHandler rightBtnHandler = (_, _) =>
            {
                messageBox.Close();
            };

            messageBox.ButtonLeftClick += leftBtnHandler;
            messageBox.ButtonRightClick += rightBtnHandler;

            // Size is applied only when both width and height are given; passing just one leaves
            // the box at its default size.
            if (width != null && height != null)
            {
                messageBox.Width = (double)width;
                messageBox.Height = (double)height;
            }
            messageBox.ShowDialog();
        }
    }
}
