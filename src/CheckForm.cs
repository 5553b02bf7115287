/*
 * Runs a three-page wizard that checks a connected device, installs its USB driver and the VC++
 * runtimes, then starts an embedded wrapper process and reads its console output to measure how
 * far the device connection gets. Next moves through panels; entering the second page starts
 * runPanel2, which checks the device, then the driver, then the runtimes, then the wrapper, and
 * adds status rows to panel2 as it goes. Entering the last page moves the result labels from
 * panel2 into panel3. The pages share the device, state and flag fields, and consoleListener,
 * which holds whichever process was started last, so Cancel, Finish and closing the form stop it.
 * Refresh and driver reinstall both rerun runPanel2, which clears these fields first.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static renranex.ExeConsoleListener;
using static renranex.FiscalHelper;
using static renranex.SetupApiHelper;

namespace renranex
{
    public partial class CheckForm : Form
    {
        /// <summary>
        /// The wizard pages in order. currentStep indexes this array, and the last entry is the
        /// summary page.
        /// </summary>
        private Panel[] panels;
        private Panel panel1;
        private Panel panel2;
        private Panel panel3;
        /// <summary>
        /// Starts at 0 and is only ever incremented, by handleNextButton, so the wizard never goes
        /// back a page.
        /// </summary>
        private int currentStep;
        /// <summary>
        /// These three labels are created while panel2 runs and are later moved into panel3. They
        /// are null after resetPanel2Variables until the step that creates them runs again.
        /// </summary>
        private RegularLabel versionLabel;
        private LabelWithStatus checkExeConsoleLabel;
        private LabelWithStatus waitingDeviceLabel;
        /// <summary>
        /// Reassigned by each installer run and by the wrapper run, so it always refers to the most
        /// recently started process. That is the one StopProcess reaches on cancel, finish or form
        /// close.
        /// </summary>
        private ExeConsoleListener consoleListener;

        /// <summary>
        /// Set once per run from the first type-0 chunk line whose value is not "OK"; fiscalInfo
        /// does the same for type-2 chunks. Later chunks are ignored while these are non-empty.
        /// </summary>
        private string deviceInfo;
        private string fiscalInfo;

        /// <summary>
        /// Set by the driver and VC++ steps. runPanel2 checks driverInstallationFailed first, then
        /// shouldExit, then shouldReboot, so a driver failure hides the other two outcomes.
        /// </summary>
        private bool shouldReboot;
        private bool shouldExit;
        private bool driverInstallationFailed;

        /// <summary>
        /// Indexed by state. ChangeState shows the entry for the state just reached, and entry 0 is
        /// the text shown before the wrapper prints anything.
        /// </summary>
        private static readonly string[] statusMessages = {
            "Uygulama başlatılıyor, lütfen bekleyiniz.", //0
            "Uygulama başarıyla başlatıldı.", //1
            "Kablolu bağlantı algılandı, işlem devam ediyor.", //2
            "Kablo bağlantısı başarıyla kuruldu.", //3
            "Cihaz sertifikası başarıyla alındı.", //4
            "Cihaz sertifikası doğrulandı.", //5
            "Cihazın mali kimlik bilgisine ulaşıldı.", //6
            "Cihazdaki kısımlar ve ürünler başarıyla yüklendi." //7
        };

        /// <summary>
        /// Indexed by the state the wrapper run stopped at. Each entry describes the step that was
        /// not reached; for example, stopping at state 2 (a COM port was selected but the device
        /// never opened) shows entry 2.
        /// </summary>
        private static readonly string[] statusMessagesOnExit = {
            "Uygulama başlatılamadı. Lütfen hata tespit aracını baştan başlatınız.", //0
            "Cihaz bağlantısı algılanamadı. Lütfen kabloyu kontrol ediniz.", //1
            "Cihaz bağlantısı kurulamadı. Lütfen cihazın açık ve erişilebilir olduğundan emin olunuz.", //2 open error
            "Cihazdan yanıt alınamıyor. Lütfen bağlantıyı kontrol edip tekrar deneyiniz.", //3 x30 timeout / 300tr cant switch
            "Cihaz sertifikası doğrulama işlemi başarısız oldu. Lütfen cihaz sertifikasının geçerli olduğundan emin olunuz.", //4
			"Cihazın mali kimlik bilgisi alınamadı. Lütfen bağlantınızı kontrol edip tekrar deneyiniz.", //5
			"Cihazdaki kısımlar ve ürünler alınamadı. Lütfen bağlantınızı kontrol edip tekrar deneyiniz.", //6
            "Herhangi bir sorun tespit edilemedi."
        };

        /// <summary>
        /// Indexed like statusMessagesOnExit. handleNextButton reads it only when state is neither
        /// 0 nor maxState, so entries 1 to 6 are the ones attached as suggestions.
        /// </summary>
        private static readonly string[] suggestionLinks = {
            null, //0
            "https://developer.vendor.example/portal/x-platform/integration-via-cable/cihaz-baglantisi-algilanamadi", //1
            "https://developer.vendor.example/portal/x-platform/integration-via-cable/cihaz-baglantisi-kurulamadi", //2 open error
            "https://developer.vendor.example/portal/x-platform/integration-via-cable/cihazdan-yanit-alinamiyor", //3 x30 timeout / 300tr cant switch
            "https://developer.vendor.example/portal/x-platform/integration-via-cable/cihaz-sertifikasi-dogrulama-islemi-basarisiz-oldu", //4
			"https://developer.vendor.example/portal/x-platform/integration-via-cable/cihazin-mali-kimlik-bilgisi-alinamadi", //5
			"https://developer.vendor.example/portal/x-platform/integration-via-cable/cihazdaki-kisimlar-ve-urunler-alinamadi" //6
        };

        /// <summary>
        /// Stays NONE until SetupApiHelper.CheckConnectedDevice reports a device. Background
        /// polling tasks write it during device detection and during driver reinstall.
        /// </summary>
        private Device device = Device.NONE;
        /// <summary>
        /// Decides which VC++ installers run and which X30TR driver installer is extracted.
        /// </summary>
        private readonly bool isSystem64Bit = Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Progress of the wrapper run, from 0 to maxState. Within a run ChangeState only ever
        /// raises it.
        /// </summary>
        private int state = 0;
        /// <summary>
        /// Equals the last index of statusMessages. Reaching it means fiscal info was received and
        /// the run is complete.
        /// </summary>
        private const int maxState = 7;

        public CheckForm()
        {
            // Must run first, because InitializeWizard hides refreshButton, which is created in
            // InitializeComponent.
            InitializeComponent();
            InitializeWizard();
        }

        private void InitializeWizard()
        {
            // Each create method adds its panel to the form. The three panels overlap, and only
            // the Visible flags below decide which one the user sees.
            panel1 = createPanel1(this);
            panel2 = createPanel2(this);
            panel3 = createPanel3(this);
            panels = new Panel[] { panel1, panel2, panel3 };

            panel1.Visible = true;
            panel2.Visible = false;
            panel3.Visible = false;

            // Refresh is shown only by terminatePanel2, after a run ends below maxState.
            refreshButton.Visible = false;
        }

        private void handleNextButton(object sender, EventArgs e)
        {
            // The help link is hidden once the user leaves the first page, and nothing shows it
            // again.
            helpButtonLabel.Visible = false;

            // On the last page this button reads "Bitir": it stops any running process and closes
            // the form, and handleFormExit then calls StopProcess once more.
            if (currentStep == panels.Length - 1)
            {
                consoleListener?.StopProcess();

                Close();

                return;
            }

            panels[currentStep].Visible = false;
            currentStep++;
            panels[currentStep].Visible = true;

            if (currentStep == 1)
            {
                // Entering page two starts the check run. runPanel2 is async void and returns at
                // its first await, and it disables Next itself until the run ends.
                runPanel2();
            }

            // Adding controls that already sit in panel2 to panel3 moves them, because a WinForms
            // control has only one parent. waitingDeviceLabel is moved only when no device was
            // found, so its failure text appears in the summary.
            if (currentStep == panels.Length - 1)
            {
                if (device == Device.NONE)
                {
                    panel3.Controls.Add(waitingDeviceLabel);
                }

                if (consoleListener != null)
                {
                    // versionLabel and checkExeConsoleLabel are the labels runDllChecks last
                    // created. The second one may have been replaced by the failure label in
                    // checkExeConsole.
                    panel3.Controls.Add(versionLabel);

                    // State 0 means the wrapper never reported progress, and maxState means it
                    // succeeded, so only a partial run gets a link. For example, a run that
                    // stopped at state 4 gets suggestionLinks[4].
                    if (state != 0 && state != maxState)
                    {
                        checkExeConsoleLabel.AddSuggestion(suggestionLinks[state]);
                    }

                    panel3.Controls.Add(checkExeConsoleLabel);
                }
                
                nextButton.Text = "Bitir";
                cancelButton.Enabled = false;

                // Refresh stays hidden here, because a rerun would refill panel2, which is no
                // longer visible.
                refreshButton.Visible = false;
            }
        }

        private void handleCancelButton(object sender, EventArgs e)
        {
            // Stops the current process before closing. handleFormExit stops it again as the form
            // closes.
            consoleListener?.StopProcess();
            Close();
        }

        private void handleRefreshButton(object sender, EventArgs e)
        {
            runPanel2();
        }

        private void handleFormExit(object sender, FormClosingEventArgs e)
        {
            // Also covers closing through the title bar, which does not pass through the Cancel or
            // Finish buttons.
            consoleListener?.StopProcess();
        }

        /// <summary>
        /// Returns every per-run field to its initial value and empties panel2, so a rerun from
        /// Refresh or from driver reinstall starts at state 0 with no device.
        /// </summary>
        private void resetPanel2Variables()
        {
            versionLabel = null;
            checkExeConsoleLabel = null;
            waitingDeviceLabel = null;

            consoleListener = null;
            deviceInfo = null;
            fiscalInfo = null;

            device = Device.NONE;
            shouldReboot = false;
            shouldExit = false;
            driverInstallationFailed = false;

            state = 0;

            panel2.Controls.Clear();
        }

        public Panel createPanel1(Form checkForm)
        {
            // Fills the form. The buttons created in InitializeComponent stay in front at y 360.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill  // Take up the entire space minus the bottom buttons
            };
            checkForm.Controls.Add(panel);  // Add the main panel to the form

            // Add welcome label
            Label welcomeLabel = new Label
            {
                Text = "JaldeLio Connect Kablolu Entegrasyon\nSürücü Kurulum Aracına Hoş Geldiniz",
                Font = new Font("Segoe UI", 14, FontStyle.Regular),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 60,
                Width = panel.Width,
                Location = new Point(0, (panel.Height - 60) / 2)  // Adjusted Y position for vertical centering in the main panel
            };
            panel.Controls.Add(welcomeLabel);

            // Each version label appears only when FileOperations returns a non-null version. The
            // two labels are stacked at y 20 and y 40.
            Version appVersion = FileOperations.GetApplicationVersion();
            if (appVersion != null)
            {
                RegularLabel appVersionLabel = new RegularLabel
                {
                    Text = string.Format("Uygulama Versiyonu: {0}", appVersion),
                    Location = new Point(20, 20)
                };
                panel.Controls.Add(appVersionLabel);
            }

            Version embeddedDllVersion = FileOperations.GetEmbeddedDllVersion();
            if (embeddedDllVersion != null)
            {
                RegularLabel embeddedDllVersionLabel = new RegularLabel
                {
                    Text = string.Format("DLL Versiyonu: {0}", embeddedDllVersion),
                    Location = new Point(20, 40)
                };
                panel.Controls.Add(embeddedDllVersionLabel);
            }

            return panel;
        }

        public Panel createPanel2(Form checkForm)
        {
            // Fixed at 500×350 so the bottom 50 pixels of the 500×400 client area stay free for
            // the buttons at y 360 to 384.
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Width = 500,
                Height = 350,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(20),
                WrapContents = false,
            };

            // After each added control, the scroll range is recomputed as the padding plus each
            // control's height and vertical margin. For example, a Padding of 20 gives 40, and one
            // label of Height 30 with a bottom margin of 4 adds 34, for 74 in total.
            panel.ControlAdded += delegate (object sender, ControlEventArgs e)
            {
                panel.PerformLayout();

                int panelHeight = panel.Padding.Vertical;
                foreach (Control control in panel.Controls)
                {
                    panelHeight += control.Height + control.Margin.Vertical;
                }

                panel.AutoScrollMinSize = new Size(0, panelHeight);

                // scroll to added control, on the UI thread that owns the panel
                Task.Delay(300).ContinueWith(task =>
                {
                    // Runs 300 ms after the add, so the new row has been laid out before it is
                    // scrolled into view.
                    panel.ScrollControlIntoView(e.Control);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            checkForm.Controls.Add(panel);

            return panel;
        }

        public Panel createPanel3(Form checkForm)
        {
            // Holds only the title at first. handleNextButton moves the result labels in when the
            // last page opens.
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(20),
                WrapContents = false,
            };
            checkForm.Controls.Add(panel);

            RegularLabel completeLabel = new RegularLabel
            {
                Text = "JaldeLio Connect Kablolu Entegrasyon Sorun Tespiti Tamamlandı",
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                Height = 30,
                Margin = new Padding(0, 0, 0, 20)
            };
            panel.Controls.Add(completeLabel);

            return panel;
        }

        /// <summary>
        /// The check sequence is: detect the device, check or install its driver, install the
        /// runtimes, stop or ask for a reboot if needed, then run the wrapper. Every path ends in
        /// terminatePanel2, which re-enables Next.
        /// </summary>
        public async void runPanel2()
        {
            resetPanel2Variables();

            // Next stays disabled until terminatePanel2, so the summary cannot open in the middle
            // of a run. Hiding Refresh means a second run cannot be started from it meanwhile.
            nextButton.Enabled = false;
            refreshButton.Visible = false;

            await runDeviceTypeCheck();
            // No device after the wait. waitingDeviceLabel already shows the failure text, so the
            // run just ends.
            if (device == Device.NONE)
            {
                terminatePanel2();
                return;
            }

            await runDriverChecks();
            // The runtimes are installed even when the driver install failed, because the failure
            // checks come after both steps.
            await runVCRedistChecks();

            // A failed driver install offers a reinstall and ends the run before the wrapper is
            // started.
            if (driverInstallationFailed)
            {
                showReinstallDriversButton();

                terminatePanel2();
                return;
            }

            if (shouldExit)
            {
                RegularLabel installationFailedLabel = new RegularLabel
                {
                    Text = "Kurulumlar esnasında hata oluştu. Çözüm merkeziyle iletişime geçiniz.",
                    Margin = new Padding(0, 4, 0, 4),
                };
                panel2.Controls.Add(installationFailedLabel);

                terminatePanel2();
                return;
            }

            // Asks for a restart when an installer reported that one is needed. The run pauses
            // here until Continue is clicked, while "Şimdi Yeniden Başlat" restarts Windows at
            // once through shutdown /r /t 0.
            if (shouldReboot)
            {
                RegularLabel rebootLabel = new RegularLabel
                {
                    Text = @"Bilgisayarınızı yeniden başlatmanız gerekiyor. Daha önce yeniden başlattıysanız ""Devam Et""i seçerek kontrollere devam edebilirsiniz.",
                    Margin = new Padding(0, 0, 0, 4),
                    Height = 40,
                };

                FlowLayoutPanel buttonRow = new FlowLayoutPanel
                {
                    AutoSize = false, // manual sizing
                    Size = new Size(460, 30),
                    WrapContents = false,
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                };

                Button restartButton = new Button
                {
                    Text = "Şimdi Yeniden Başlat",
                    Height = 24,
                    Width = 120,
                };
                restartButton.Click += (sender, e) =>
                {
                    Process.Start("shutdown", "/r /t 0");
                };
                Button continueButton = new Button
                {
                    Text = "Devam Et",
                    Height = 24,
                    Width = 80
                };
                continueButton.Click += (sender, e) =>
                {
                    rebootLabel.Visible = false;
                    buttonRow.Visible = false;
                };

                panel2.Controls.Add(rebootLabel);
                panel2.Controls.Add(buttonRow);
                buttonRow.Controls.Add(restartButton);
                buttonRow.Controls.Add(continueButton);
                restartButton.Focus();

                // Checks the label's Visible flag every 500 ms on a pool thread. The run resumes
                // once Continue hides the label.
                await Task.Run(() =>
                {
                    while (rebootLabel.Visible) { Thread.Sleep(500); }
                });
            }

            await runDllChecks();
            terminatePanel2();
        }

        /// <summary>
        /// Next is always re-enabled here. Refresh is offered whenever the wrapper did not reach
        /// maxState, including early exits, where state is still 0.
        /// </summary>
        private void terminatePanel2()
        {
            nextButton.Enabled = true;
            nextButton.Focus();

            if (state != maxState)
            {
                refreshButton.Visible = true;
                refreshButton.Focus();
            }
        }

        /// <summary>
        /// Polls CheckConnectedDevice up to 40 times, 500 ms apart, which is about 20 seconds. The
        /// loop ends as soon as a device is reported.
        /// </summary>
        private async Task runDeviceTypeCheck()
        {
            RegularLabel connectDeviceLabel = new RegularLabel
            {
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                Text = "X30TR ya da 300TR cihazınızı bağlayınız",
                Margin = new Padding(0, 0, 0, 4),
                Height = 30
            };
            panel2.Controls.Add(connectDeviceLabel);

            waitingDeviceLabel = new LabelWithStatus("Cihaz bağlantısı bekleniyor");
            panel2.Controls.Add(waitingDeviceLabel);

            await Task.Run(() =>
            {
                int try_count = 40;

                while (device == Device.NONE && try_count-- > 0)
                {
                    device = SetupApiHelper.CheckConnectedDevice();
                    Thread.Sleep(500);
                }
            });

            // On failure the label stays with the retry hint. On success the prompt is removed and
            // the waiting label is only hidden, because handleNextButton moves it into the summary
            // only when device is NONE.
            if (device == Device.NONE)
            {
                waitingDeviceLabel.status = LabelWithStatus.Status.NOK;
                waitingDeviceLabel.text = @"POS cihazı bağlantısı tespit edilemedi. Kablo bağlantısını ve USB girişini kontrol edin. Cihazınızı bağladıktan sonra ""Yeniden Başlat""a tıklayınız.";
                waitingDeviceLabel.Visible = true;
            }
            else
            {
                panel2.Controls.Remove(connectDeviceLabel);
                waitingDeviceLabel.Visible = false;
            }
        }

        /// <summary>
        /// Checks the driver for the detected device and installs it if missing. The two installers
        /// report success differently: exit code 1 for 300TR and 0 for X30TR. A successful install
        /// sets shouldReboot, and any other code sets driverInstallationFailed.
        /// </summary>
        private async Task runDriverChecks()
        {
            if (device == Device._300TR)
            {
                LabelWithStatus driverCheck300TRLabel = new LabelWithStatus("300TR Driver Kurulumu Kontrol Ediliyor");
                panel2.Controls.Add(driverCheck300TRLabel);

                // Sets the label to OK or NOK right away. Anything other than OK triggers the
                // install.
                checkDrivers300TR(driverCheck300TRLabel);
                
                if (driverCheck300TRLabel.status != LabelWithStatus.Status.OK)
                {
                    driverCheck300TRLabel.status = LabelWithStatus.Status.Loading;
                    driverCheck300TRLabel.text = "300TR Driver'ı Kuruluyor, Lütfen Bekleyiniz";

                    int exitCode = await installDrivers300TR();
                    if (exitCode == 1)
                    {
                        shouldReboot = true;
                        driverCheck300TRLabel.status = LabelWithStatus.Status.OK;
                        driverCheck300TRLabel.text = "300TR Driver'ı Kuruldu";
                    }
                    else
                    {
                        driverInstallationFailed = true;
                        driverCheck300TRLabel.status = LabelWithStatus.Status.NOK;
                        driverCheck300TRLabel.text = "300TR Driver Kurulumu Başarısız Oldu";
                    }
                }
            }
            else if (device == Device.X30TR)
            {
                LabelWithStatus driverCheckX30TRLabel = new LabelWithStatus("X30TR Driver Kurulumu Kontrol Ediliyor");
                panel2.Controls.Add(driverCheckX30TRLabel);

                checkDriversX30TR(driverCheckX30TRLabel);

                if (driverCheckX30TRLabel.status != LabelWithStatus.Status.OK)
                {
                    driverCheckX30TRLabel.status = LabelWithStatus.Status.Loading;
                    driverCheckX30TRLabel.text = "X30TR Driver'ı Kuruluyor, Lütfen Bekleyiniz";

                    int exitCode = await installDriversX30TR();
                    if (exitCode == 0)
                    {
                        shouldReboot = true;
                        driverCheckX30TRLabel.status = LabelWithStatus.Status.OK;
                        driverCheckX30TRLabel.text = "X30TR Driver'ı Kuruldu";
                    }
                    else
                    {
                        driverInstallationFailed = true;
                        driverCheckX30TRLabel.status = LabelWithStatus.Status.NOK;
                        driverCheckX30TRLabel.text = "X30TR Driver Kurulumu Başarısız Oldu";
                    }
                }
            }
        }

        /// <summary>
        /// On 64-bit Windows the x64 runtime is installed first, and x86 only if x64 succeeded;
        /// 32-bit Windows gets only x86. Any failure sets shouldExit, which stops the run before
        /// the wrapper starts.
        /// </summary>
        private async Task runVCRedistChecks()
        {
            LabelWithStatus vcRedistLabel = new LabelWithStatus("VC++ Redistributables Kurulumu Yapılıyor, Lütfen Bekleyiniz");
            panel2.Controls.Add(vcRedistLabel);

            if (isSystem64Bit)
            {
                bool success = await installVCRedist("x64");
                if (success)
                {
                    success = await installVCRedist("x86");
                }

                if (success)
                {
                    vcRedistLabel.status = LabelWithStatus.Status.OK;
                    vcRedistLabel.text = "VC++ Redistributables Kuruldu";
                }
                else
                {
                    shouldExit = true;
                    vcRedistLabel.status = LabelWithStatus.Status.NOK;
                    vcRedistLabel.text = "VC++ Redistributables Kurulumu Başarısız Oldu";
                }
            }
            else
            {
                bool success = await installVCRedist("x86");
                if (success)
                {
                    vcRedistLabel.status = LabelWithStatus.Status.OK;
                    vcRedistLabel.text = "VC++ Redistributables Kuruldu";
                }
                else
                {
                    shouldExit = true;
                    vcRedistLabel.status = LabelWithStatus.Status.NOK;
                    vcRedistLabel.text = "VC++ Redistributables Kurulumu Başarısız Oldu";
                }
            }
        }

        private async Task runDllChecks()
        {
            // Starts at height 0 so it takes no space until the wrapper prints its DLL version
            // line, at which point the callback sets the height to 20.
            versionLabel = new RegularLabel
            {
                Text = "DLL versiyonu: ",
                Height = 0,
                Margin = new Padding(0, 4, 0, 0)
            };
            panel2.Controls.Add(versionLabel);

            checkExeConsoleLabel = new LabelWithStatus(statusMessages[0]);
            panel2.Controls.Add(checkExeConsoleLabel);

            // Both embedded files are extracted, and only the wrapper's returned path is used to
            // start the process.
            FileOperations.LoadEmbeddedFile("IntegrationHub.dll");
            string dllWrapperPath = FileOperations.LoadEmbeddedFile("dllwrapper.exe");

            // When this returns, the output callback has set state and may have set deviceInfo and
            // fiscalInfo, which the rows below display.
            await checkExeConsole(dllWrapperPath);

            if (!string.IsNullOrWhiteSpace(deviceInfo))
            {
                RegularLabel deviceInfoLabel = new RegularLabel
                {
                    Text = "Cihaz mali kimliği: " + deviceInfo,
                    Margin = new Padding(0, 0, 0, 4),
                };
                panel2.Controls.Add(deviceInfoLabel);
            }

            if (!string.IsNullOrWhiteSpace(fiscalInfo))
            {
                // FiscalHelper turns the raw chunk text into sections. When it yields none, a "no
                // sections" message is shown instead of a table.
                List<Section> sections = FiscalHelper.getFiscalInfo(fiscalInfo);
                if (sections.Count > 0)
                {
                    RegularLabel fiscalInfoLabel = new RegularLabel
                    {
                        Text = "Cihaz Kısımları"
                    };
                    panel2.Controls.Add(fiscalInfoLabel);

                    DataGridView table = getFiscalInfoTable(sections);
                    panel2.Controls.Add(table);

                    // Sized to fit every row with no scrollbar: rows × 25 plus a 30-pixel header,
                    // so 3 sections give 105 pixels.
                    table.RowTemplate.Height = 25;
                    table.ColumnHeadersHeight = 30;
                    table.Height = sections.Count * 25 + 30;
                }
                else
                {
                    RegularLabel fiscalInfoNotFoundLabel = new RegularLabel
                    {
                        Text = "Cihazınızda tanımlı kısım bilgisi bulunamadı!",
                    };
                    panel2.Controls.Add(fiscalInfoNotFoundLabel);
                }
            }
        }

        /// <summary>
        /// Passes fixed hardware ID strings to CheckDriverInstalled. The same two IDs are later
        /// given to the uninstaller as "0403 6001".
        /// </summary>
        private void checkDrivers300TR(LabelWithStatus driverCheck300TRLabel)
        {
            bool isInstalled = CheckDriverInstalled("0403", "6001", "FTDI");

            if (isInstalled)
            {
                driverCheck300TRLabel.status = LabelWithStatus.Status.OK;
                driverCheck300TRLabel.text = "300TR Driver'ı Kurulu";
            }
            else
            {
                driverCheck300TRLabel.status = LabelWithStatus.Status.NOK;
                driverCheck300TRLabel.text = "300TR Driver'ı Kurulumu Bulunamadı";
            }
        }

        /// <summary>
        /// Two product IDs share one vendor ID, and either one having the driver counts as
        /// installed. The same pair is registered in registerDriverX30TR and removed in
        /// uninstallDriversX30TR.
        /// </summary>
        private void checkDriversX30TR(LabelWithStatus driverCheckX30TRLabel)
        {
            bool pid1Installed = CheckDriverInstalled("18D1", "2D00", "libusbK");
            bool pid2Installed = CheckDriverInstalled("18D1", "4EE1", "libusbK");

            if (pid1Installed || pid2Installed)
            {
                driverCheckX30TRLabel.status = LabelWithStatus.Status.OK;
                driverCheckX30TRLabel.text = "X30TR Driver'ı Kurulu";
            }
            else
            {
                driverCheckX30TRLabel.status = LabelWithStatus.Status.NOK;
                driverCheckX30TRLabel.text = "X30TR Driver'ı Kurulumu Bulunamadı";
            }
        }


        /// <summary>
        /// Starts the wrapper with a callback that maps known console lines to progress states. The
        /// serial path (ConnectionLinux) and the USB path (ConnectionAndroid) both lead to states 2
        /// and 3, and ChangeState ignores a state lower than the current one.
        /// </summary>
        private async Task checkExeConsole(string exeFileName)
        {
            consoleListener = new ExeConsoleListener(exeFileName, delegate (string output)
            {
                if (output == "ConnectionWrapper: Connection Linux Object Created")
                {
                    ChangeState(1);
                }
                else if (output.StartsWith("ConnectionLinux: Changed to: COM"))
                {
                    ChangeState(2);
                }
                else if (output == "ConnectionLinux: Device Opened")
                {
                    ChangeState(3);
                }
                else if (output == "ConnectionAndroid: Device Added With VID: 6353 PID: 11520")
                {
                    ChangeState(2);
                }
                else if (output == "ConnectionAndroid: Device Initialized")
                {
                    ChangeState(3);
                }
                else if (output == "Connection: Received Data Type: 5")
                {
                    ChangeState(4);
                }
                else if (output == "HelperFunctions: Certificate verification successful")
                {
                    ChangeState(5);
                }
                else if (output.StartsWith("TLVProtocol: Type of chunk: 0"))
                {
                    // Expects at least three '-'-separated parts and takes the third, minus the
                    // "Value of chunk:" text. For example, "TLVProtocol: Type of chunk: 0 - Len: 3
                    // - Value of chunk: ABC - x" gives "ABC".
                    string info = output.Split(new char[] { '-' }, 4)[2].Replace("Value of chunk:", "").Trim();
                    if (!string.IsNullOrEmpty(info) && string.IsNullOrEmpty(deviceInfo))
                    {
                        if (info != "OK")
                        {
                            deviceInfo = info;
                            ChangeState(6);
                        }
                    }
                }
                else if (output.StartsWith("TLVProtocol: Type of chunk: 2"))
                {
                    string[] splitOutput = output.Split('-');
                    // Rejoins every part from the third up to, but not including, the last, so
                    // hyphens inside the value survive. For example, "…2 - Len - Value of chunk:
                    // a-b - x" splits into five parts, and parts 2 and 3 are joined back into
                    // "a-b".
                    string info = string.Join("-", new ArraySegment<string>(splitOutput, 2, splitOutput.Length - 2 - 1)).Replace("Value of chunk:", "").Trim();
                    if (!string.IsNullOrEmpty(info) && string.IsNullOrEmpty(fiscalInfo))
                    {
                        if (info != "OK")
                        {
                            fiscalInfo = info;
                            // Fiscal info is the last step, so the state jumps straight to
                            // maxState, and ChangeState then stops the wrapper early.
                            ChangeState(maxState);
                        }
                    }
                }

                string dllVersionPrefix = "ConnectionWrapper: DLL Version: ";
                // The version line is checked separately from the state chain above, so it is
                // picked up whatever the current state is.
                if (output.StartsWith(dllVersionPrefix))
                {
                    string versionOutput = output.Substring(dllVersionPrefix.Length);
                    // lines arrive on the reader's thread; the label belongs to the UI thread
                    Invoke((MethodInvoker)delegate
                    {
                        versionLabel.Text += versionOutput;
                        versionLabel.Padding = new Padding(24, 0, 0, 0);
                        versionLabel.Height = 20;
                    });
                }

            });

            // StartProcess and StopProcess(20000) run on a pool thread, because the callback's
            // Invoke needs the UI thread to be free while the wrapper is running.
            await Task.Run(() =>
            {
                consoleListener.StartProcess();
                consoleListener.StopProcess(20000);
            });

            // At state 0 the progress label is hidden, so only the exit message remains. Otherwise
            // the progress label keeps the last status reached and is marked OK.
            if (state == 0)
            {
                checkExeConsoleLabel.Visible = false;
            }
            else
            {
                checkExeConsoleLabel.status = LabelWithStatus.Status.OK;
            }

            // checkExeConsoleLabel now refers to this new failure label. handleNextButton
            // therefore moves it, with its suggestion link, into the summary, while the earlier
            // progress label stays in panel2.
            if (state != maxState)
            {
                checkExeConsoleLabel = new LabelWithStatus(statusMessagesOnExit[state]);
                checkExeConsoleLabel.status = LabelWithStatus.Status.NOK;
                panel2.Controls.Add(checkExeConsoleLabel);
            }

            Invoke((MethodInvoker)delegate
            {
                // The X30TR warning shows only at exactly state 3, when the device opened but no
                // certificate followed. The 300TR warnings cover states 3 through 6.
                if (device == Device.X30TR && state == 3)
                {
                    RegularLabel warningLabelTitle = new RegularLabel
                    {
                        Text = "Uyarılar",
                        Font = new Font("Segoe UI", 12, FontStyle.Regular),
                        Margin = new Padding(0, 4, 0, 4),
                        Height = 20
                    };
                    panel2.Controls.Add(warningLabelTitle);

                    RegularLabel warningLabel1 = new RegularLabel
                    {
                        Height = 40,
                        Text = "* X30TR cihazınızda Menü -> Satış uygulamaları -> JaldeLio Connect (Kablolu) uygulamasının açık olduğundan emin olun.",
                    };
                    panel2.Controls.Add(warningLabel1);
                }
                else if (device == Device._300TR && state >= 3 && state < maxState)
                {
                    RegularLabel warningLabelTitle = new RegularLabel
                    {
                        Text = "Uyarılar",
                        Font = new Font("Segoe UI", 12, FontStyle.Regular),
                        Margin = new Padding(0, 4, 0, 4),
                        Height = 20
                    };
                    panel2.Controls.Add(warningLabelTitle);

                    RegularLabel warningLabel1 = new RegularLabel
                    {
                        Height = 40,
                        Text = "* 300TR cihazınızda satış uygulaması ekranında olduğunuzdan emin olun.",
                    };
                    panel2.Controls.Add(warningLabel1);

                    RegularLabel warningLabel2 = new RegularLabel
                    {
                        Height = 40,
                        Text = @"* Cihazınızda ""Harici Cihaz Modu""nun JaldeLio Connect olduğundan emin olun.",
                    };
                    panel2.Controls.Add(warningLabel2);
                }

                // A device was found but the connection got no further than opening it, so a
                // driver reinstall is offered.
                if (device != Device.NONE && state <= 3)
                {
                    RegularLabel spacingLabel = new RegularLabel
                    {
                        Height = 8
                    };
                    panel2.Controls.Add(spacingLabel);

                    showReinstallDriversButton();
                }
            });
        }

        /// <summary>
        /// Raises the state only when it moves forward, so a repeated or out-of-order line cannot
        /// move progress back. The stop for maxState runs whether or not the state changed.
        /// </summary>
        private void ChangeState(int newState)
        {
            if ( newState > state )
            {
                state = newState;
                checkExeConsoleLabel.text = statusMessages[state];
            }

            if (consoleListener != null && newState == maxState)
            {
                consoleListener.StopProcess();
            }
        }

        /// <summary>
        /// The click handler disables navigation, removes the driver, asks the user to replug the
        /// cable, and polls for the device up to 20 times at 500 ms, about 10 seconds. It then
        /// reruns runPanel2 from the start.
        /// </summary>
        private void showReinstallDriversButton()
        {
            RegularLabel label = new RegularLabel
            {
                Height = 40,
                Text = "Bağlantı sorunları driver'ların sorunlu kurulması sonucu oluşabilir. Cihaz driver'ını yeniden kurmayı deneyebilirsiniz.",
                Margin = new Padding(0, 8, 0, 4),
            };
            panel2.Controls.Add(label);

            Button reinstallDriversButton = new Button
            {
                Text = "Driver'ı Yeniden Kur",
                Size = new Size(120, 24),
            };
            reinstallDriversButton.Click += async (sender, e) =>
            {
                nextButton.Enabled = false;
                refreshButton.Visible = false;
                reinstallDriversButton.Visible = false;

                // Retries the removal until the device is no longer detected as the same type.
                await uninstallDrivers();

                RegularLabel plugCableLabel = new RegularLabel
                {
                    Text = "Cihazınızın kablosunu söküp tekrar takınız"
                };
                panel2.Controls.Add(plugCableLabel);

                await Task.Run(() =>
                {
                    int try_count = 20;
                    while (device == Device.NONE && try_count-- > 0)
                    {
                        device = SetupApiHelper.CheckConnectedDevice();
                        Thread.Sleep(500);
                    }
                });

                runPanel2();
            };
            panel2.Controls.Add(reinstallDriversButton);
            reinstallDriversButton.Focus();
        }

        /// <summary>
        /// Runs the extracted VC++ installer quietly without a restart and maps its exit code. 1638
        /// counts as success with no reboot, 0 and 3010 count as success and set shouldReboot, and
        /// anything else, including 1223 and -1, fails.
        /// </summary>
        private async Task<bool> installVCRedist(string architecture)
        {
            string installerPath = FileOperations.LoadEmbeddedFile("Installers.VC_redist." + architecture + ".exe");

            // Stays -1 when a Win32Exception with any native code other than 1223 is caught.
            int exitCode = -1;
            await Task.Run(() =>
            {
                consoleListener = new ExeConsoleListener(
                    installerPath,
                    null,
                    "/install /norestart /quiet"
                );

                try
                {
                    consoleListener.StartProcess();
                    exitCode = consoleListener.WaitTermination();
                }
                catch( Win32Exception e)
                {
                    // handle escape from process (cancel exe from task manager)
                    if (e.NativeErrorCode == 1223)
                    {
                        exitCode = e.NativeErrorCode;
                    }
                }
            });

            switch (exitCode)
            {
                case 1638 : // ERROR_PRODUCT_VERSION :
                    return true;
                case 0: // installation successful
                case 3010: // and reboot needed
                    shouldReboot = true;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the 300TR installer with no arguments and returns its exit code. A 1223 error is
        /// passed through and any other start failure gives -1; runDriverChecks treats only 1 as
        /// success.
        /// </summary>
        private async Task<int> installDrivers300TR()
        {
            string installerPath = FileOperations.LoadEmbeddedFile("Installers.ftdi_usb_installer.exe");

            return await Task.Run(() =>
            {
                consoleListener = new ExeConsoleListener(
                    installerPath,
                    null,
                    ""
                );

                try
                {
                    consoleListener.StartProcess();
                    return consoleListener.WaitTermination();
                }
                catch (Win32Exception e)
                {
                    // handle escape from process (cancel exe from task manager)
                    if (e.NativeErrorCode == 1223)
                    {
                        return e.NativeErrorCode;
                    }

                    return -1;
                }
            });
        }

        /// <summary>
        /// Runs the driver installer that matches the OS architecture. Only after exit code 0 are
        /// the drivers registered, and 0 is returned only if both product IDs registered; any other
        /// installer code is returned unchanged.
        /// </summary>
        private async Task<int> installDriversX30TR()
        {
            string arch = isSystem64Bit ? "x64" : "x86";
            string installerPath = FileOperations.LoadEmbeddedFile("Installers.wdi-simple." + arch + ".exe");

            int exitCode = await Task.Run(() =>
            {
                consoleListener = new ExeConsoleListener(
                    installerPath,
                    null,
                    ""
                );

                try
                {
                    consoleListener.StartProcess();
                    return consoleListener.WaitTermination();
                }
                catch (Win32Exception e)
                {
                    // handle escape from process (cancel exe from task manager)
                    if (e.NativeErrorCode == 1223)
                    {
                        return e.NativeErrorCode;
                    }

                    return -1;
                }
            });

            if (exitCode == 0)
            {
                return registerDriverX30TR() ? 0 : -1;
            }

            return exitCode;
        }

        /// <summary>
        /// Searches only the top level of the driver store for the matching folders. For each
        /// product ID it installs the .inf from the first matching folder through pnputil, and both
        /// IDs must succeed; with no matching folder for either ID the result is false.
        /// </summary>
        private bool registerDriverX30TR()
        {
            string[] fileRepoDirectories = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository", "token_x30tr_libusbk_vid*", SearchOption.TopDirectoryOnly);

            if (fileRepoDirectories.Length == 0)
            {
                return false;
            }

            bool pid1InstallSuccessful = false;
            bool pid2InstallSuccessful = false;

            foreach (string directoryPath in fileRepoDirectories)
            {
                // Once an ID has registered, later folders for it are skipped, while a failed
                // attempt lets a later matching folder try again. Contains is case-sensitive, so
                // only lower-case folder names match.
                if (!pid1InstallSuccessful && directoryPath.Contains("vid_18d1_pid_2d00")) 
                {
                    string infFilePath1 = Path.Combine(directoryPath, "Token_X30TR_libusbK_VID_18D1_PID_2D00.inf");

                    // register the driver
                    ExeConsoleListener consoleListener = new ExeConsoleListener(
                        "cmd.exe",
                        null,
                        $"/C {PnputilHelper.pnputilPath} /add-driver \"{infFilePath1}\" /install"
                    );
                    consoleListener.StartProcess();
                    int exitCode = consoleListener.WaitTermination();

                    // Any of these four exit codes counts as a successful registration.
                    pid1InstallSuccessful = new int[] { 0, 259, 3010, 1641 }.Contains(exitCode);
                }
                else if (!pid2InstallSuccessful && directoryPath.Contains("vid_18d1_pid_4ee1"))
                {
                    string infFilePath2 = Path.Combine(directoryPath, "Token_X30TR_libusbK_VID_18D1_PID_4EE1.inf");

                    // register the driver
                    ExeConsoleListener consoleListener = new ExeConsoleListener(
                        "cmd.exe",
                        null,
                        $"/C {PnputilHelper.pnputilPath} /add-driver \"{infFilePath2}\" /install"
                    );
                    consoleListener.StartProcess();
                    int exitCode = consoleListener.WaitTermination();

                    pid2InstallSuccessful = new int[] { 0, 259, 3010, 1641 }.Contains(exitCode);
                }
            }

            return pid1InstallSuccessful && pid2InstallSuccessful;
        }

        /// <summary>
        /// For a detected device, makes up to 5 attempts: uninstall, wait 500 ms, re-detect. It
        /// stops once detection no longer reports the same type, and the label shows OK only then;
        /// with device NONE nothing happens.
        /// </summary>
        private async Task uninstallDrivers()
        {
            if (device != Device.NONE)
            {
                LabelWithStatus reinstallDriverLabel = new LabelWithStatus("");
                reinstallDriverLabel.Height = 30;
                panel2.Controls.Add(reinstallDriverLabel);

                if (device == Device.X30TR)
                {
                    reinstallDriverLabel.text = "X30TR Driver'ı Kaldırılıyor";

                    int try_count = 5;
                    while(device == Device.X30TR && try_count-- > 0)
                    {
                        await uninstallDriversX30TR();
                        await Task.Delay(500);
                        device = await Task.Run(() => SetupApiHelper.CheckConnectedDevice());
                    }

                    bool removed = device != Device.X30TR;
                    reinstallDriverLabel.status = removed ? LabelWithStatus.Status.OK : LabelWithStatus.Status.NOK;
                    reinstallDriverLabel.text = removed ? "X30TR Driver'ı Kaldırıldı" : "X30TR Driver'ı Kaldırılamadı";
                }
                else if (device == Device._300TR)
                {
                    reinstallDriverLabel.text = "300TR Driver'ı Kaldırılıyor";

                    int try_count = 5;
                    while (device == Device._300TR && try_count-- > 0)
                    {
                        await uninstallDrivers300TR();
                        await Task.Delay(500);
                        device = await Task.Run(() => SetupApiHelper.CheckConnectedDevice());
                    }

                    bool removed = device != Device._300TR;
                    reinstallDriverLabel.status = removed ? LabelWithStatus.Status.OK : LabelWithStatus.Status.NOK;
                    reinstallDriverLabel.text = removed ? "300TR Driver'ı Kaldırıldı" : "300TR Driver'ı Kaldırılamadı";
                }
            }
        }

        /// <summary>
        /// Runs the extracted 300TR uninstaller with the two hardware IDs as arguments. Any
        /// Win32Exception is turned into its native error code.
        /// </summary>
        private async Task<int> uninstallDrivers300TR()
        {
            string installerPath = FileOperations.LoadEmbeddedFile("Installers.ftdi_usb_uninstaller.exe");

            return await Task.Run(() =>
            {
                consoleListener = new ExeConsoleListener(
                    installerPath,
                    null,
                    "0403 6001"
                );

                try
                {
                    consoleListener.StartProcess();
                    return consoleListener.WaitTermination();
                }
                catch (Win32Exception e)
                {
                    return e.NativeErrorCode;
                }
            });
        }

        /// <summary>
        /// Collects the .inf entries for both product IDs into one dictionary, with the second ID's
        /// entries overwriting duplicate keys. For each entry, pnputil deletes the driver by key
        /// and then removes the device named by the value, one process after another on a pool
        /// thread.
        /// </summary>
        private async Task uninstallDriversX30TR()
        {
            Dictionary<string, string> infFilesPid1 = PnputilHelper.FindInfFilesByHardwareId("VID_18D1&PID_2D00");
            Dictionary<string, string> infFilesPid2 = PnputilHelper.FindInfFilesByHardwareId("VID_18D1&PID_4EE1");
            Dictionary<string, string> allInf = new Dictionary<string, string>(infFilesPid1);
            foreach (var kvp2 in infFilesPid2)
            {
                allInf[kvp2.Key] = kvp2.Value;
            }

            await Task.Run(() =>
            {
                foreach (KeyValuePair<string, string> kvp in allInf)
                {
                    ExeConsoleListener uninstallConsoleListener = new ExeConsoleListener(
                        "cmd.exe",
                        null,
                        $"/C {PnputilHelper.pnputilPath} /delete-driver \"{kvp.Key}\" /uninstall /force"
                    );
                    uninstallConsoleListener.StartProcess();
                    uninstallConsoleListener.WaitTermination();

                    ExeConsoleListener removeDeviceListener = new ExeConsoleListener(
                        "cmd.exe",
                        null,
                        $"/C {PnputilHelper.pnputilPath} /remove-device \"{kvp.Value}\""
                    );
                    removeDeviceListener.StartProcess();
                    removeDeviceListener.WaitTermination();
                }
            });
        }

        private DataGridView getFiscalInfoTable(List<Section> sections)
        {
            // Read-only, with no row headers and no new-row line. Scrollbars are off because
            // runDllChecks sets the height to fit every row.
            DataGridView table = new DataGridView
            {
                ScrollBars = ScrollBars.None,
                ReadOnly = true,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White
            };

            table.Columns.Add("name", "Kısım Adı");
            table.Columns.Add("taxPercent", "KDV %");

            // One row per section, holding its name and tax percent in that order.
            foreach (Section section in sections)
            {
                table.Rows.Add(new object[] { section.name, section.taxPercent });
            }

            return table;
        }
    }
}
