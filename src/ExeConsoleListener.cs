using System;
using System.Diagnostics;

namespace renranex
{
    /// <summary>
    /// Runs a program without a window and hands each line that it writes to a handler, on the
    /// reader's thread.
    /// </summary>
    public class ExeConsoleListener
    {
        public delegate void OutputHandler(string output);

        private readonly Process process;
        private bool started;

        public ExeConsoleListener(string fileName, OutputHandler outputHandler, string arguments = "")
        {
            process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = outputHandler != null
                }
            };

            if (outputHandler != null)
            {
                process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                    {
                        outputHandler(e.Data);
                    }
                };
            }
        }

        /// <summary>
        /// A launch error comes out as a Win32Exception.
        /// </summary>
        public void StartProcess()
        {
            process.Start();
            started = true;

            if (process.StartInfo.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
            }
        }

        /// <summary>
        /// Waits for the process, and for its last output line, and returns its exit code.
        /// </summary>
        public int WaitTermination()
        {
            process.WaitForExit();
            return process.ExitCode;
        }

        public void StopProcess()
        {
            StopProcess(0);
        }

        /// <summary>
        /// Waits up to <paramref name="milliseconds"/> for the process to end by itself, then ends
        /// it. Does nothing for a process that never started or has already ended.
        /// </summary>
        public void StopProcess(int milliseconds)
        {
            if (!started)
            {
                return;
            }

            try
            {
                if (!process.WaitForExit(milliseconds))
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // It ended between the wait and the kill.
            }
        }
    }
}
