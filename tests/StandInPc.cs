using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using renranex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// A temporary stand-in PC of stubs/ as the working folder, and the tool's window on it,
    /// driven as a person would: pressing its buttons and waiting on what it shows.
    /// </summary>
    public sealed class StandInPc : IDisposable
    {
        public const string X30TR = @"USB\VID_18D1&PID_2D00\0123456789ABCDEF";
        public const string _300TR = @"USB\VID_0403&PID_6001\A50285BI";
        public const string Terminal = "JV20000123\n{\"sections\":[{\"name\":\"GIDA\",\"taxPercent\":1},{\"name\":\"TEMEL-GIDA\",\"taxPercent\":10}]}\n";

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public CheckForm form;

        public StandInPc(string devices, string terminal = null)
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Write("devices", devices);
            if (terminal != null) Write("terminal", terminal);
        }

        public string Read(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : "";

        public void Write(string name, string text) => File.WriteAllText(Path.Combine(folder, name), text);

        /// <summary>Opens the window as Program does, and goes past the welcome page.</summary>
        public CheckForm Start(bool next = true)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new CheckForm();
            form.Show();
            if (next) Click("İleri");
            return form;
        }

        public void Click(string text) => ((Button)WaitFor(text)).PerformClick();

        /// <summary>Lets the window work until it shows a control whose text starts with text.</summary>
        public Control WaitFor(string text, int seconds = 40)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                Application.DoEvents();
                Control control = Find(form, text);
                if (control != null) return control;
                Assert.True(DateTime.Now < deadline, "not shown: " + text);
                Thread.Sleep(50);
            }
        }

        public static Control Find(Control parent, string text) =>
            parent.Controls.Cast<Control>().Select(c => c.Visible && c.Text.StartsWith(text) ? c : Find(c, text)).FirstOrDefault(c => c != null);

        /// <summary>Whether a wrapper that the tool started still runs.</summary>
        public static bool WrapperRuns() =>
            Directory.GetDirectories("/proc").Any(p => File.Exists(p + "/cmdline") && Try(() => File.ReadAllText(p + "/cmdline").Contains("dllwrapper.exe")));

        private static bool Try(Func<bool> f) { try { return f(); } catch (IOException) { return false; } }

        public void Dispose()
        {
            form?.Close();
            form?.Dispose();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }
    }
}
