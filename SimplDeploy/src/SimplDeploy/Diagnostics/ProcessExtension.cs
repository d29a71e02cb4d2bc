using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace SimplDeploy.Diagnostics
{
    public static class ProcessExtension
    {
        /// <summary>
        /// Starts the process and waits for it. A cancelled token ends the process and throws
        /// <see cref="OperationCanceledException"/>.
        /// </summary>
        /// <returns>the exit code</returns>
        public static int StartProcessAndWait(string exe, string args, CancellationToken cancellationToken)
        {
            using (var process = Process.Start(CreateStartInfo(exe, args, false)))
                return WaitForExit(process, cancellationToken);
        }

        /// <summary>
        /// As <see cref="StartProcessAndWait(string, string, CancellationToken)"/>, handing back what
        /// the process wrote to its standard output and error.
        /// </summary>
        public static int StartProcessAndWait(string exe, string args, CancellationToken cancellationToken, out string stdOut, out string stdErr)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            using (var process = new Process { StartInfo = CreateStartInfo(exe, args, true) })
            {
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                var exitCode = WaitForExit(process, cancellationToken);
                process.WaitForExit();
                stdOut = output.ToString();
                stdErr = error.ToString();
                return exitCode;
            }
        }

        /// <summary>
        /// The arguments of this process as one command line, each argument with blanks quoted.
        /// </summary>
        public static string GetArgsString()
        {
            return string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
        }

        private static ProcessStartInfo CreateStartInfo(string exe, string args, bool redirect)
        {
            return new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect
            };
        }

        private static int WaitForExit(Process process, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            {
                process.WaitForExit();
            }

            cancellationToken.ThrowIfCancellationRequested();
            return process.ExitCode;
        }
    }
}
