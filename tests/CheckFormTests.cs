/*
 * Drives CheckForm through its pages by clicking buttons and waiting for visible texts, on a PC
 * whose state each test seeds and reads back through StandInPc files such as devices, vcredist and
 * restart. Each test creates its own StandInPc in a using block and starts the form through it.
 * Together they cover the welcome page, device detection, driver install and reinstall, the
 * runtime installs with the restart request, the terminal's fiscal data, the final report, and
 * leaving the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using renranex;
using Xunit;

namespace tests
{
    /// <summary>The tool's jobs, through CheckForm on a stand-in PC.</summary>
    public class CheckFormTests
    {
        [Fact]
        public void WelcomePageShowsBothVersions()
        {
            using (StandInPc pc = new StandInPc(""))
            {
                pc.Start(next: false);
                pc.WaitFor("Uygulama Versiyonu: " + typeof(CheckForm).Assembly.GetName().Version);
                pc.WaitFor("DLL Versiyonu: 5.2.1.0");
                pc.WaitFor("İleri");
                pc.WaitFor("İptal");
            }
        }

        [Fact]
        public void NoDeviceIsReportedAndRestartChecksAgain()
        {
            using (StandInPc pc = new StandInPc(""))
            {
                pc.Start();
                pc.WaitFor("POS cihazı bağlantısı tespit edilemedi.");

                // Plugging the device in only after the first check shows that Yeniden Başlat runs
                // detection again from the devices file.
                pc.Write("devices", StandInPc._300TR + " FTDIBUS oem1.inf\n");
                pc.Click("Yeniden Başlat");
                pc.WaitFor("VC++ Redistributables Kuruldu");
                // Waiting on the shared prefix and then comparing exactly tells the
                // already-installed text apart from the freshly installed Kuruldu text.
                Assert.Equal("300TR Driver'ı Kurulu", pc.WaitFor("300TR Driver'ı Kurul").Text);
            }
        }

        [Theory]
        [InlineData(StandInPc._300TR, "FTDIBUS", "300TR Driver'ı Kuruldu")]
        [InlineData(StandInPc.X30TR, "libusbK", "X30TR Driver'ı Kuruldu")]
        public void InstallsAMissingDriver(string device, string service, string installed)
        {
            using (StandInPc pc = new StandInPc(device + "\n"))
            {
                pc.Start();
                pc.WaitFor(installed);
                // The install binds the device to the first free published name, oem1.inf, with
                // the model's service.
                Assert.Equal(device + " " + service + " oem1.inf\n", pc.Read("devices"));
            }
        }

        [Fact]
        public void LeavesABoundDriverAsItIs()
        {
            // A device already bound to oem4.inf must keep that line unchanged, which the last
            // assertion checks byte for byte.
            using (StandInPc pc = new StandInPc(StandInPc._300TR + " FTDIBUS oem4.inf\n"))
            {
                pc.Start();
                pc.WaitFor("VC++ Redistributables Kuruldu");
                Assert.Equal("300TR Driver'ı Kurulu", pc.WaitFor("300TR Driver'ı Kurul").Text);
                Assert.Equal(StandInPc._300TR + " FTDIBUS oem4.inf\n", pc.Read("devices"));
            }
        }

        [Fact]
        public void InstallsBothRuntimesThenAsksForARestart()
        {
            // PATH is split on ':', and its first entry must hold the shutdown program so that the
            // restart request lands in the restart file.
            string firstOnPath = Environment.GetEnvironmentVariable("PATH").Split(':')[0];
            Assert.True(File.Exists(Path.Combine(firstOnPath, "shutdown")), "the shutdown stand-in must come first on PATH");

            using (StandInPc pc = new StandInPc(StandInPc._300TR + " FTDIBUS oem1.inf\n", StandInPc.Terminal))
            {
                pc.Start();
                pc.WaitFor("VC++ Redistributables Kuruldu");
                // Both runtime installers ran, x64 first, each appending its name on its own line.
                Assert.Equal("x64\nx86\n", pc.Read("vcredist"));

                pc.Click("Şimdi Yeniden Başlat");
                Stopwatch watch = Stopwatch.StartNew();
                while (pc.Read("restart") == "" && watch.ElapsedMilliseconds < 20000) Application.DoEvents();
                // /r /t 0 asks shutdown for a restart with no delay.
                Assert.Equal("/r /t 0", pc.Read("restart"));

                // The lower-case DLL versiyonu line appears only on the page after Devam Et.
                Assert.Null(StandInPc.Find(pc.form, "DLL versiyonu"));
                pc.Click("Devam Et");
                pc.WaitFor("DLL versiyonu: 5.2.1.0");
            }
        }

        [Theory]
        [InlineData(StandInPc._300TR + " FTDIBUS oem1.inf\n")]
        [InlineData(StandInPc.X30TR + " libusbK oem1.inf\n")]
        public void FullRunShowsTheDeviceAndItsSections(string devices)
        {
            using (StandInPc pc = new StandInPc(devices, StandInPc.Terminal))
            {
                pc.Start();
                // panel2 is laid out only on the window's own thread, also when the wrapper writes
                List<int> layoutThreads = new List<int>();
                // Devam Et's grandparent is the panel watched here; every Layout event on it
                // records the thread it ran on, for the check at the end.
                pc.WaitFor("Devam Et").Parent.Parent.Layout += delegate { layoutThreads.Add(Thread.CurrentThread.ManagedThreadId); };
                pc.Click("Devam Et");
                Stopwatch watch = Stopwatch.StartNew();
                pc.WaitFor("Cihazdaki kısımlar ve ürünler başarıyla yüklendi.");
                pc.WaitFor("DLL versiyonu: 5.2.1.0");
                pc.WaitFor("Cihaz mali kimliği: JV20000123");
                DataGridView table = (DataGridView)pc.WaitFor("Cihaz Kısımları").Parent.Controls.OfType<DataGridView>().Single();
                // Rows hold each section's name and tax percent, in the order of the terminal's
                // sections list.
                Assert.Equal(new[] { "GIDA 1", "TEMEL-GIDA 10" }, table.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value));
                Assert.True(pc.WaitFor("İleri").Enabled);
                // Reaching the sections within 15 seconds shows the wrapper, which never exits by
                // itself, was stopped once the last state arrived.
                Assert.True(watch.ElapsedMilliseconds < 15000, "the wrapper was not stopped at the last state");
                Assert.False(StandInPc.WrapperRuns());
                Assert.All(layoutThreads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
            }
        }

        [Fact]
        public void EmptySectionsListIsReported()
        {
            using (StandInPc pc = new StandInPc(StandInPc._300TR + " FTDIBUS oem1.inf\n", "JV20000123\n{\"sections\":[]}\n"))
            {
                pc.Start();
                pc.Click("Devam Et");
                pc.WaitFor("Cihazınızda tanımlı kısım bilgisi bulunamadı!");
            }
        }

        [Theory]
        [InlineData(StandInPc.X30TR, "libusbK", "* X30TR cihazınızda", "X30TR Driver'ı Kuruldu")]
        [InlineData(StandInPc._300TR, "FTDIBUS", "* 300TR cihazınızda", "300TR Driver'ı Kuruldu")]
        public void SilentTerminalWarnsThenReinstallsTheDriver(string device, string service, string warning, string installed)
        {
            // With no terminal given, the wrapper opens the device but sends no chunks, which
            // leads to the no-reply warning.
            using (StandInPc pc = new StandInPc(device + " " + service + " oem2.inf\n"))
            {
                pc.Start();
                pc.Click("Devam Et");
                pc.WaitFor("Cihazdan yanıt alınamıyor.", 40);
                pc.WaitFor("Uyarılar");
                pc.WaitFor(warning);

                pc.Click("Driver'ı Yeniden Kur");
                pc.WaitFor("Cihazınızın kablosunu söküp tekrar takınız");
                // The reinstall removes the device and its driver, leaving the devices file empty,
                // then asks for the cable to be replugged.
                Assert.Equal("", pc.Read("devices").Trim());

                // Writing the bare device back plays the replug; the form, still waiting, then
                // installs the driver anew.
                pc.Write("devices", device + "\n");
                pc.WaitFor(installed);
            }
        }

        [Fact]
        public void FinalPageShowsTheFailureWithItsSuggestionAndBitirCloses()
        {
            using (StandInPc pc = new StandInPc(StandInPc._300TR + " FTDIBUS oem1.inf\n"))
            {
                pc.Start();
                pc.Click("Devam Et");
                pc.WaitFor("Driver'ı Yeniden Kur", 40);
                pc.Click("İleri");
                pc.WaitFor("JaldeLio Connect Kablolu Entegrasyon Sorun Tespiti Tamamlandı");
                pc.WaitFor("Cihazdan yanıt alınamıyor.");
                // The suggestion under a failure is a clickable LinkLabel, not plain text.
                Assert.IsType<LinkLabel>(pc.WaitFor("https://developer.vendor.example/portal/x-platform/integration-via-cable/cihazdan-yanit-alinamiyor"));

                pc.Click("Bitir");
                Assert.False(pc.form.Visible);
            }
        }

        [Fact]
        public void CancelAndClosingStopTheWrapper()
        {
            // Runs the same check twice, leaving once by the İptal button and once by closing the
            // form.
            foreach (Action<CheckForm> leave in new Action<CheckForm>[] { form => ((Button)StandInPc.Find(form, "İptal")).PerformClick(), form => form.Close() })
            {
                using (StandInPc pc = new StandInPc(StandInPc._300TR + " FTDIBUS oem1.inf\n"))
                {
                    pc.Start();
                    pc.Click("Devam Et");
                    pc.WaitFor("DLL versiyonu: 5.2.1.0");
                    // The wrapper is running on the connection page, so there is something to
                    // stop.
                    Assert.True(StandInPc.WrapperRuns());
                    leave(pc.form);
                    Assert.False(pc.form.Visible);
                    Stopwatch watch = Stopwatch.StartNew();
                    while (StandInPc.WrapperRuns() && watch.ElapsedMilliseconds < 5000) Application.DoEvents();
                    Assert.False(StandInPc.WrapperRuns());
                }
            }
        }
    }
}
