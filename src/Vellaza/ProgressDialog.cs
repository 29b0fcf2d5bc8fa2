/*
 * Shows a progress popup with a spinning indeterminate bar beside wrapping text, with its controls
 * built on the UI dispatcher when the object is constructed. With a positive delay, a background
 * task waits that long and then shows the popup with a wait cursor, unless Hide has cancelled
 * first. Show and Hide are tied together by the isShown flag and the popup's Finished event.
 * updateText stores text for Show to use, or writes it once the text block is visible.
 */
using CysaTia;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Vellaza
{
    public class ProgressDialog
    {
        private Popup popup;
        private TextBlock textBlock;
        private PopupWindow pw;
        private bool isShown;

        private CancellationTokenSource cancellationToken;

        private string initialText;

        public ProgressDialog(string text, int nShowDelayedMsec = 0) 
        {
            initialText = text;

            // The controls are created through the dispatcher so the constructor can run on any
            // thread while the controls themselves belong to the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                popup = new Popup("", "", "", "", false, "", "");
                AutomationProperties.SetAutomationId(popup, "ProgressDialog");

                ProgressBar progressBar = new ProgressBar();
                progressBar.Width = progressBar.Height = 56;
                progressBar.Margin = new Thickness(0, 16, 16, 16);
                progressBar.IsIndeterminate = true;
                progressBar.Style = UIStyles.ProgressBarCircle;

                textBlock = new TextBlock();
                textBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.MaxWidth = 400;
                textBlock.Margin = new Thickness(16);

                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Horizontal;
                stackPanel.Children.Add(progressBar);
                stackPanel.Children.Add(textBlock);
                DockPanel.SetDock(stackPanel, Dock.Top);
                popup.PopupGrid.Children.Add(stackPanel);

                isShown = false;
            });
            if (nShowDelayedMsec > 0)
            {
                cancellationToken = new CancellationTokenSource();
                Task.Run(async () =>
                {
                    // If Hide cancels during the wait, Task.Delay ends with a cancellation and
                    // nothing after it runs.
                    await Task.Delay(nShowDelayedMsec, cancellationToken.Token);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        void changePopUpState()
                        {
                            // This is checked again on the UI thread because Hide may cancel
                            // between the delay ending and the dispatcher running this.
                            if (cancellationToken.IsCancellationRequested) return;
                            Show();
                            Mouse.OverrideCursor = Cursors.Wait;
                        }
                        Application.Current.Dispatcher.Invoke(changePopUpState);
                    }
                });
            }
        }

        public void Show()
        {
            if (isShown) return;
            pw = new PopupWindow();
            // Closing the window and resetting isShown lets a later Show open a fresh window.
            popup.Finished += (a, b) =>
            {
                pw.ClosePopup();
                isShown = false;
            };
            pw.ShowPopup(popup, false, "ProgressDialog");

            if (textBlock != null)
            {
                textBlock.Text = initialText;
            }

            isShown = true;

        }

        public async Task<bool> Hide()
        {
            // Only a delayed dialog has a token and sets the wait cursor, so only then is the
            // cursor cleared.
            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
                Application.Current.Dispatcher.Invoke(() => Mouse.OverrideCursor = null);
            }
            return await popup.ClosePopup(default(bool?));
        }

        public async void updateText(string updatedText) 
        {
            // Before the popup is shown the text becomes the one that Show sets.
            if (!isShown) initialText = updatedText;
            // While shown, this polls every 100 ms until the text block is visible; when not
            // shown, the text is also written at once.
            while (!textBlock.IsVisible && isShown)
            {
                await Task.Delay(100);
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (textBlock != null)
                    textBlock.Text = updatedText;
            });
        }

    }
}
