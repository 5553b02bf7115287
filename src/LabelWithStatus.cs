/*
 * Shows one checklist row: a bold mark at the left whose glyph and colour follow the status, and a
 * word-wrapped text to its right, with an optional link below it. Each setter stores its value at
 * once, so the getter returns it on any thread, then updates the labels through runOnUiThread.
 * After the text or link changes, fitToText measures the wrapped height and layoutRows stacks the
 * link under the text and sizes the panel to cover both.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace renranex
{
    /// <summary>
    /// A row with a status mark beside a text that wraps to as many lines as it needs. The
    /// setters may be called from another thread; the change is then handed to the UI thread.
    /// </summary>
    public class LabelWithStatus : Panel
    {
        public enum Status { OK, NOK, Loading }

        /// <summary>
        /// Width of the mark column; the text and the link start at this x and get the rest of the
        /// panel's width.
        /// </summary>
        private const int markWidth = 24;

        private readonly Label markLabel;
        private readonly Label textLabel;
        private LinkLabel suggestionLabel;
        private Status currentStatus;
        private string currentText;

        public LabelWithStatus(string text)
        {
            Width = 440;
            markLabel = new Label { Location = new Point(0, 0), Size = new Size(markWidth, 20), Font = new Font(Font, FontStyle.Bold) };
            textLabel = new Label { Location = new Point(markWidth, 0) };
            Controls.Add(markLabel);
            Controls.Add(textLabel);

            // A new row shows Loading, the gray ellipsis, until a caller sets OK or NOK.
            this.status = Status.Loading;
            this.text = text;
        }

        public Status status
        {
            get { return currentStatus; }
            set
            {
                currentStatus = value;
                runOnUiThread(delegate
                {
                    markLabel.Text = value == Status.OK ? "✓" : value == Status.NOK ? "✗" : "…";
                    markLabel.ForeColor = value == Status.OK ? Color.Green : value == Status.NOK ? Color.Red : Color.Gray;
                });
            }
        }

        public string text
        {
            get { return currentText; }
            set
            {
                currentText = value;
                runOnUiThread(delegate
                {
                    textLabel.Text = value;
                    fitToText(textLabel);
                    layoutRows();
                });
            }
        }

        /// <summary>
        /// Adds under the text a link that opens <paramref name="link"/> in the browser.
        /// </summary>
        public void AddSuggestion(string link)
        {
            suggestionLabel = new LinkLabel { Text = link, Location = new Point(markWidth, 0) };
            suggestionLabel.LinkClicked += delegate
            {
                Process.Start(new ProcessStartInfo(link)
                {
                    UseShellExecute = true
                });
            };
            fitToText(suggestionLabel);
            Controls.Add(suggestionLabel);
            layoutRows();
        }

        private void fitToText(Label label)
        {
            int width = Width - markWidth;
            // A proposed height of 0 with WordBreak lets the measurement wrap at the given width
            // and grow as tall as the text needs; a measured 31 gives a 35-pixel label, and an
            // empty text still gets the 20 minimum.
            Size size = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0), TextFormatFlags.WordBreak);
            label.Size = new Size(width, Math.Max(20, size.Height + 4));
        }

        private void layoutRows()
        {
            // The link is placed directly under the text, and the panel's Height is their sum: a
            // 35-pixel text and a 20-pixel link give 55.
            int height = textLabel.Height;
            if (suggestionLabel != null)
            {
                suggestionLabel.Top = height;
                height += suggestionLabel.Height;
            }
            Height = height;
        }

        private void runOnUiThread(MethodInvoker action)
        {
            // From another thread the action is queued with BeginInvoke and the setter returns
            // before the labels change; on the UI thread it runs at once.
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
