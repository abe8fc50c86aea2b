/*
 * Runs the crash handler as a separate process through dotnet, with a temporary game folder as
 * working directory and a child sleep process in the game's place, then checks what it leaves on
 * disk. The constructor builds the folders and Dispose deletes the whole root, so each test starts
 * from empty folders. Results are read back from the handler's exit code, its standard output, the
 * crash folder it creates under handlerDir and its logs.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GothicCrashHandler.Tests
{
    // Runs the real handler as the game starts it: working directory a game folder with System/,
    // XDG_CONFIG_HOME in a temporary folder so that ApplicationData/KmCrashHandler lands there.
    // A child "sleep" plays the game.
    public class CrashHandlerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("crashhandler").FullName;
        // Braces in the game folder reach the log through the paths.
        private string gameDir => Path.Combine(root, "game {1}");
        /// <summary>
        /// Lies under root/config because run sets XDG_CONFIG_HOME there.
        /// </summary>
        private string handlerDir => Path.Combine(root, "config", "KmCrashHandler");
        private string reportPath => Path.Combine(gameDir, "crash.log");
        /// <summary>
        /// Read anew on every access, so each assertion sees the file as it is after the latest
        /// run.
        /// </summary>
        private string logs => File.ReadAllText(Path.Combine(handlerDir, "logs.txt"));

        public CrashHandlerTests()
        {
            Directory.CreateDirectory(Path.Combine(gameDir, "System"));
            // ApplicationData is only used when the folder exists.
            Directory.CreateDirectory(Path.Combine(root, "config"));
        }

        public void Dispose() => Directory.Delete(root, true);

        private (int exitCode, string output) run(params string[] args)
        {
            return run(null, args);
        }

        /// <summary>
        /// Starts the handler; with a game, waits until the handler waits for it, runs
        /// whileGameRuns and ends the game.
        /// </summary>
        private (int exitCode, string output) run(Process game, string[] args, Action whileGameRuns = null)
        {
            // Standard output is redirected so the test can both wait for a message and return the
            // text.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = gameDir, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
            using var handler = Process.Start(start);
            var output = "";
            if (game != null)
            {
                string line;
                // Reading up to the wait message makes sure the handler already watches the game
                // before it is killed; the message line itself is not kept in output.
                while ((line = handler.StandardOutput.ReadLine()) != null && !line.Contains("Waiting for game process to finish"))
                    output += line + "\n";
                whileGameRuns();
                game.Kill();
                game.WaitForExit();
            }
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // handler.
            output += handler.StandardOutput.ReadToEnd();
            handler.WaitForExit();
            return (handler.ExitCode, output);
        }

        private int runGame(Action whileGameRuns)
        {
            using var game = Process.Start("sleep", "600");
            // Arguments in order: command, PID, report path, build number and platform; build 7
            // and linux show up in crash.txt.
            return run(game, new[] { "start", game.Id.ToString(), reportPath, "7", "linux" }, whileGameRuns).exitCode;
        }

        [Fact]
        public void CrashIsStoredWithReportAndIniFiles()
        {
            File.WriteAllText(Path.Combine(gameDir, "System", "Gothic.ini"), "[GAME]");
            File.WriteAllText(Path.Combine(gameDir, "System", "Gothic.ini_bak"), "old");
            File.WriteAllText(Path.Combine(gameDir, "System", "gothic_errorlog.txt"), "error log");

            // The report is written while the game runs, so the handler finds it non-empty once
            // the game is killed.
            Assert.Equal(0, runGame(() => File.WriteAllText(reportPath, "Access violation")));

            var crashDir = Assert.Single(Directory.GetDirectories(handlerDir));
            Assert.Equal("Build: 7\nPlatform: linux", File.ReadAllText(Path.Combine(crashDir, "crash.txt")));
            Assert.Equal("Access violation", File.ReadAllText(Path.Combine(crashDir, "crash.log")));
            Assert.Equal("[GAME]", File.ReadAllText(Path.Combine(crashDir, "Gothic.ini")));
            // Only the backup ini in System is left out of the crash folder.
            Assert.False(File.Exists(Path.Combine(crashDir, "Gothic.ini_bak")));
            Assert.Equal("error log", File.ReadAllText(Path.Combine(crashDir, "gothic_errorlog.txt")));
        }

        [Fact]
        public void CleanExitStoresNoCrash()
        {
            // Content written before the handler starts must not count as a crash.
            File.WriteAllText(reportPath, "report of an earlier run");

            Assert.Equal(0, runGame(() => { }));

            Assert.Empty(Directory.GetDirectories(handlerDir));
            Assert.Contains("Crash report file is empty, no crash occured", logs);
        }

        [Fact]
        public void WrongArgumentsEndWithError()
        {
            // With no arguments the error goes to standard output rather than to the log.
            var result = run();
            Assert.Equal(1, result.exitCode);
            Assert.Contains("pass arguments!", result.output);

            Assert.Equal(1, run("start", "game", reportPath, "7", "linux").exitCode);
            Assert.Contains("Error: Cannot parse PID: game", logs);

            // PID 1 parses, so the failure must come from the build number.
            Assert.Equal(1, run("start", "1", reportPath, "seven", "linux").exitCode);
            Assert.Contains("Error: Cannot parse build version: seven", logs);
            Assert.DoesNotContain("Cannot parse PID", logs);

            // No process can have this id: Linux PIDs stay below 2^22.
            Assert.Equal(1, run("start", int.MaxValue.ToString(), reportPath, "7", "linux").exitCode);
            // A PID that parses but names no process is expected to leave this exception type in
            // the log.
            Assert.Contains("System.ArgumentException", logs);
        }
    }
}
