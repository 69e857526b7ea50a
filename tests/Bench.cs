/*
 * Each test creates a Bench to get a fresh temporary directory, which becomes the process working
 * directory and so the program's data directory. The constructor points WIN32_STUB_DEVICES at
 * devices.txt inside it, which tests write through Devices. It also links in the catalog, the
 * firmware folder and the programmer scripts from stubs/board. Start launches board.py under
 * python3 and blocks until the board prints its application line; Board gathers that output on a
 * background reader, and WaitFor checks it. Dispose kills every board still running, restores the
 * previous working directory and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A working directory with the catalog and firmware files, the device file, the programmer
    /// stand-ins, and the board stand-ins that a test starts (stubs/board).
    /// </summary>
    sealed class Bench : IDisposable
    {
        /// <summary>
        /// Static, so the root is searched for once per test run and shared by every Bench.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Data = Path.Combine(Root, "MelreTo", "data");
        /// <summary>
        /// A new directory name for each Bench, so tests never share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bench" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body changes the working directory, so
        /// this holds the directory to restore in Dispose.
        /// </summary>
        readonly string oldDir = Environment.CurrentDirectory;
        readonly List<Board> boards = new List<Board>();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "board", "board.py")))
            {
                // TrimEnd drops the trailing slash that BaseDirectory carries, so GetDirectoryName
                // gives the parent and not the same folder. For example, "/r/tests/bin/" becomes
                // "/r/tests/bin", which gives "/r/tests".
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public Bench()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("WIN32_STUB_DEVICES", Path.Combine(Dir, "devices.txt"));
            // Mono looks for "./Loader\\avrdude.exe" under that name but starts Loader/avrdude.exe.
            Directory.CreateDirectory("Loader");
            foreach (var tool in new[] { "avrdude", "dfu-util" })
            {
                // On Linux a backslash is an ordinary file-name character. "Loader\\avrdude.exe"
                // is therefore one file in the bench directory, not a file inside Loader, and both
                // names link to the same script.
                Run("ln", "-s", Path.Combine(Root, "stubs/board/" + tool + ".py"), "Loader/" + tool + ".exe");
                Run("ln", "-s", Path.Combine(Root, "stubs/board/" + tool + ".py"), "Loader\\" + tool + ".exe");
            }
            // The program's data directory is the working directory.
            Run("ln", "-s", Path.Combine(Data, "update.upd"), Path.Combine(Data, "LORVIVIO Firmware"), ".");
        }

        static void Run(string file, params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces, such as the
            // "LORVIVIO Firmware" folder, stay one argument. The exit code is not checked.
            using (var p = Process.Start(new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        public string FirmwareFile(string name) => Path.Combine(Data, "LORVIVIO Firmware", "Binary", name);

        public void Devices(params string[] lines) => File.WriteAllLines(Path.Combine(Dir, "devices.txt"), lines);

        /// <summary>Starts a board and waits until it is plugged in.</summary>
        public Board Start(string port, string type, string version, string usb, params string[] more)
        {
            var args = new[] { Path.Combine(Root, "stubs/board/board.py"), "--port", port, "--type", type, "--version", version, "--usb", usb }.Concat(more);
            var board = new Board(Process.Start(new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            }));
            boards.Add(board);
            // For example, Start("COM7", "Rover", "1.2.0-B2", ...) returns once "COM7: application
            // 1.2.0-B2" has been printed, so the test begins with the board present.
            board.WaitFor(port + ": application " + version);
            return board;
        }

        public void Dispose()
        {
            foreach (var board in boards)
            {
                if (!board.Process.HasExited)
                {
                    board.Process.Kill();
                }
                // Waiting after Kill lets each process end before the directory it may be using is
                // deleted.
                board.Process.WaitForExit();
            }
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(Dir, true);
        }
    }

    sealed class Board
    {
        public readonly Process Process;
        readonly List<string> lines = new List<string>();

        public Board(Process process)
        {
            Process = process;
            // Lines are added under the lock, and PulseAll wakes any WaitFor. The null Data that
            // marks the end of output is not stored, but it still wakes the waiters.
            process.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.BeginOutputReadLine();
        }

        /// <summary>Waits for a line the board prints, and fails the test without it.</summary>
        public void WaitFor(string line, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            lock (lines)
            {
                while (!lines.Contains(line) && sw.ElapsedMilliseconds < ms)
                {
                    // Monitor.Wait releases the lock while it waits, so the output handler can add
                    // lines. The 100 ms cap rechecks the deadline even when no line arrives.
                    Monitor.Wait(lines, 100);
                }
                // When the deadline passes first, the failure message includes all output seen so
                // far.
                Assert.True(lines.Contains(line), "the board never printed: " + line + "\n" + string.Join("\n", lines));
            }
        }
    }
}
