/*
 * Launches a separate host process under dotnet and hands its printed log back to tests as text.
 * Run passes a script file to the host, and Interactive types commands on standard input one at a
 * time. Each works in a new temporary folder that is deleted afterwards. Run can seed a config
 * file before launch and stores the config found after exit in the thread-static LastConfig. Both
 * treat a non-zero exit code or any standard-error text as failure and put the log in the
 * exception. After and Count then slice and tally that log, using the "> command" echo the host
 * prints for each command as the boundary.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace FanRunnerTests
{
    /// Runs the start (host/) as its users do: a fresh game folder, a script of commands, the printed log back.
    public static class HostRun
    {
        /// <summary>
        /// Writes the script, and the config when configText is not null, into the folder, then
        /// starts the host with the script path followed by hostArgs. The config is read back
        /// inside try because the finally block removes the folder.
        /// </summary>
        public static string Run(string script, string configText = null, params string[] hostArgs)
        {
            // Format "N" gives 32 hex digits without hyphens, so each call gets its own folder
            // even when tests run in parallel.
            string dir = Path.Combine(Path.GetTempPath(), "fanrunner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                if (configText != null)
                {
                    // File.WriteAllText does not create missing directories, so the config's
                    // folder chain is made first.
                    Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                    File.WriteAllText(ConfigPath(dir), configText);
                }
                string scriptPath = Path.Combine(dir, "script.txt");
                File.WriteAllText(scriptPath, script);
                string output = Start(dir, scriptPath, hostArgs);
                // Read after the host has exited, so it holds whatever the host wrote or migrated.
                // It is null when no config file exists.
                LastConfig = File.Exists(ConfigPath(dir)) ? File.ReadAllText(ConfigPath(dir)) : null;
                return output;
            }
            finally
            {
                // IOException from files still in use is swallowed, so cleanup cannot replace the
                // test's own result or exception.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Thread-static, so tests on different threads each see the config of their own latest
        /// Run.
        /// </summary>
        [ThreadStatic] public static string LastConfig;

        private static string ConfigPath(string dir) => Path.Combine(dir, "BepInEx", "config", "fenbeza.REPO.CreeperRunner.cfg");

        private static string Start(string workDir, string scriptPath, string[] hostArgs)
        {
            string hostDll = Path.Combine(AppContext.BaseDirectory, "host.dll");
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(hostDll);
            info.ArgumentList.Add(scriptPath);
            foreach (string arg in hostArgs) info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Standard error is drained asynchronously while standard output is read
            // synchronously. Reading them one after the other could block both processes once the
            // unread pipe fills.
            var stderr = process.StandardError.ReadToEndAsync();
            string stdout = process.StandardOutput.ReadToEnd();
            // Waits 300,000 ms, five minutes. Kill(true) also ends the host's child processes
            // before the timeout is reported.
            if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException("host did not finish"); }
            string errors = stderr.Result;
            // Output on standard error fails the run even when the exit code is 0.
            if (process.ExitCode != 0 || errors.Length > 0) throw new InvalidOperationException("host failed (" + process.ExitCode + "):\n" + errors + "\n" + stdout);
            return stdout;
        }

        /// Runs the start with its commands typed one at a time on standard input, for a run that must read the
        /// screen before it picks its next command (the game may choose what it shows at random). play gets
        /// send(command): it types the command and waits for its echo; for `screen` it returns the printed
        /// screen (through its "Mission:" line), for other commands "". Returns the whole log after quit.
        public static string Interactive(Action<Func<string, string>> play)
        {
            // No script argument is passed here, so the host takes its commands from standard
            // input, and no config is seeded.
            string dir = Path.Combine(Path.GetTempPath(), "fanrunner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
            var log = new StringBuilder();
            using Process process = Process.Start(info);
            var stderr = process.StandardError.ReadToEndAsync();
            // Each line waits at most 120 s and is appended to log, so later failures can show
            // everything printed so far. A null result means standard output closed, which means
            // the host ended early.
            string ReadLine()
            {
                var line = process.StandardOutput.ReadLineAsync();
                if (!line.Wait(120_000)) throw new TimeoutException("host printed nothing for 120 s:\n" + log);
                if (line.Result == null) throw new InvalidOperationException("host ended early:\n" + stderr.Result + "\n" + log);
                log.AppendLine(line.Result);
                return line.Result;
            }
            string Send(string command)
            {
                process.StandardInput.WriteLine(command);
                // Discards lines until the echo "> " plus the trimmed command, which marks that
                // the host took this command. Skipped lines still go into log.
                while (ReadLine() != "> " + command.Trim()) { }
                if (command.Trim() != "screen") return "";
                var screen = new StringBuilder();
                string line;
                // For screen, collects every line after the echo up to and including the first one
                // starting with "Mission:". The do-while reads at least one line.
                do screen.AppendLine(line = ReadLine()); while (!line.StartsWith("Mission:", StringComparison.Ordinal));
                return screen.ToString();
            }
            try
            {
                play(Send);
                // Sending quit and then closing input lets the host finish. ReadToEnd gathers its
                // remaining output until end of stream.
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Close();
                log.Append(process.StandardOutput.ReadToEnd());
                if (!process.WaitForExit(300_000)) throw new TimeoutException("host did not finish");
                if (process.ExitCode != 0 || stderr.Result.Length > 0) throw new InvalidOperationException("host failed (" + process.ExitCode + "):\n" + stderr.Result + "\n" + log);
                return log.ToString();
            }
            finally
            {
                // If play threw or a timeout fired, the host may still be running. It is killed
                // before the folder is removed.
                if (!process.HasExited) process.Kill(true);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// The lines that a command printed: from its echo up to the next command's.
        public static string After(string output, string command, int occurrence = 1)
        {
            // at starts at -1 so the first search begins at index 0, and each further occurrence
            // searches from one past the previous hit. The match is a prefix match, so "> wait 1"
            // also matches an echo "> wait 1.5".
            int at = -1;
            for (int i = 0; i < occurrence; i++) at = output.IndexOf("> " + command, at + 1, StringComparison.Ordinal);
            // A negative at means there were fewer echoes than occurrence asked for, and an empty
            // string comes back.
            if (at < 0) return "";
            // The search starts at at + 2 so it skips this echo's own "> ". If there is no later
            // echo, the rest of the output is returned.
            int end = output.IndexOf("\n> ", at + 2, StringComparison.Ordinal);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
        }

        /// <summary>
        /// Splitting yields one more piece than there are non-overlapping matches. For example,
        /// "a,b,c" split on "," gives 3 pieces, so the count is 2.
        /// </summary>
        public static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
