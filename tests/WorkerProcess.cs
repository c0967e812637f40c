using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace in_ad_sync_worker.Tests
{
    // Runs one of the programs built beside the tests (the worker or the setup API stand-in) and keeps what it logs.
    public sealed class WorkerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public WorkerProcess(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["AD_DIRECTORY"] = Path.Combine(AppContext.BaseDirectory, "directory.sample.json");
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        // True once the program has logged text; false when it exits or 60 s pass first.
        public bool WaitFor(string text)
        {
            for (var i = 0; i < 600 && !_process.HasExited; i++)
            {
                if (Output.Contains(text))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            if (_process.HasExited)
            {
                _process.WaitForExit();
            }
            return Output.Contains(text);
        }

        // The exit code of a program that ends by itself within 60 s.
        public int ExitCode()
        {
            if (!_process.WaitForExit(60000))
            {
                throw new TimeoutException("still running\n" + Output);
            }
            _process.WaitForExit();
            return _process.ExitCode;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        // Stops the program as Ctrl+C does.
        public void Dispose()
        {
            if (!_process.HasExited)
            {
                kill(_process.Id, 2);
                if (!_process.WaitForExit(20000))
                {
                    _process.Kill();
                }
            }
            _process.WaitForExit();
        }
    }
}
