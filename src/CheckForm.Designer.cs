using System;
using System.Diagnostics;
using System.Drawing;

using System.Windows.Forms;
using static renranex.SetupApiHelper;

namespace renranex
{
    partial class CheckForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private RegularLabel helpButtonLabel;
        private Button refreshButton;
        private Button cancelButton;
        private Button nextButton;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

            nextButton = new Button
            {
                Text = "İleri",
                Location = new Point(400, 360),
                Size = new Size(80, 24)
            };
            nextButton.Click += new EventHandler(handleNextButton);
            Controls.Add(nextButton);

            cancelButton = new Button
            {
                Text = "İptal",
                Location = new Point(310, 360),
                Size = new Size(80, 24)
            };
            cancelButton.Click += new EventHandler(handleCancelButton);
            Controls.Add(cancelButton);

            refreshButton = new Button
            {
                Text = "Yeniden Başlat",
                Location = new Point(200, 360),
                Size = new Size(100, 24)
            };
            refreshButton.Click += new EventHandler(handleRefreshButton);
            Controls.Add(refreshButton);

            helpButtonLabel = new RegularLabel
            {
                Text = "Yardım",
                Cursor = Cursors.Hand,
                Location = new Point(20, 360)
            };
            helpButtonLabel.Font = new Font(helpButtonLabel.Font, FontStyle.Underline);
            helpButtonLabel.Click += delegate
            {
                Process.Start(new ProcessStartInfo("https://developer.vendor.example/portal/x-platform/x-connect-wire/sorun-tespit-araci")
                {
                    UseShellExecute = true
                });
            };

            ToolTip helpButtonToolTip = new ToolTip();
            helpButtonToolTip.SetToolTip(helpButtonLabel, "https://developer.vendor.example/portal/x-platform/x-connect-wire/sorun-tespit-araci");

            Controls.Add(helpButtonLabel);

            SuspendLayout();

            MaximizeBox = false;
            MinimizeBox = false;
            FormClosing += new FormClosingEventHandler(handleFormExit);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(500, 400);
            Name = "JaldeLio Connect Kablolu Entegrasyon Sürücü Kurulum Aracı";
            Text = "JaldeLio Connect Kablolu Entegrasyon Sürücü Kurulum Aracı";
            Icon = global::renranex.Properties.Resources.token;

            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
