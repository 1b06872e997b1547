using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LabWebPortal.Tests
{
    /// <summary>
    /// A server of the npm packages that .ci/run installs in the repository's node_modules (azurite,
    /// s3rver), run on a free port of 127.0.0.1 over a temp folder until disposed.
    /// </summary>
    public sealed class NodeServer : IDisposable
    {
        /// <summary>
        /// Started in the constructor and only stopped by Dispose, which also removes Folder.
        /// </summary>
        private readonly Process _process;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"));
        public string Url { get; }

        /// <param name="args">The command line; {0} stands for the data folder.</param>
        public NodeServer(string name, string args)
        {
            string root = Root();
            string bin = Path.Combine(root, "node_modules", ".bin", name);
            if (!File.Exists(bin))
                throw new InvalidOperationException($"{bin} is missing: .ci/run installs it (node and npm are needed), or run `npm install --no-save azurite@3.37.0 s3rver@3.7.1` in {root}.");

            Directory.CreateDirectory(Folder);
            var errors = new StringBuilder();
            var port = new TaskCompletionSource<string>();
            // The data folder replaces {0} in args, so any other brace in args would make
            // string.Format throw.
            _process = new Process { StartInfo = new ProcessStartInfo(bin, string.Format(args, Folder)) { RedirectStandardOutput = true, RedirectStandardError = true } };
            _process.OutputDataReceived += (_, e) =>
            {
                var m = Regex.Match(e.Data ?? "", @"127\.0\.0\.1:([1-9]\d*)");
                if (m.Success) port.TrySetResult(m.Groups[1].Value);
            };
            _process.ErrorDataReceived += (_, e) => errors.AppendLine(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            var waited = Stopwatch.StartNew();
            // Polls every 100 ms so an exited process or 30 s without a port fails at once rather
            // than hanging.
            while (!port.Task.Wait(100))
            {
                if (_process.HasExited || waited.Elapsed > TimeSpan.FromSeconds(30))
                {
                    // Nothing disposes an object whose constructor throws, so the process is
                    // killed and the folder removed here.
                    Dispose();
                    throw new InvalidOperationException($"{name} did not start (is node on the PATH?): {errors}");
                }
            }
            Url = "http://127.0.0.1:" + port.Task.Result;
        }

        /// <summary>The repository's folder, two up from this file's.</summary>
        private static string Root([CallerFilePath] string source = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so child processes the server started go
            // too.
            if (!_process.HasExited) _process.Kill(true);
            // Waits for exit before deleting so the server's files are released.
            _process.WaitForExit(10000);
            Portal.Delete(Folder);
        }
    }
}
