/*
 * Watches a running game process and, after it exits, archives crash data if the game wrote
 * anything to its crash report file. Main resets logs.txt under the per-user application data
 * folder, then runs appMain, which turns any exception into a logged error and exit code 1. With
 * the "start" command, appMain reads the PID, report path, build version and platform, empties the
 * report file, and blocks until the process ends. saveCrash is called only when the report file is
 * then non-empty. It reads the static fields appMain set, and it reads the "System" folder
 * relative to the current working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GothicCrashHandler
{
    public class Program
    {
        /// <summary>
        /// Root of logs.txt and of every per-crash folder.
        /// </summary>
        private static string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KmCrashHandler");
        /// <summary>
        /// These three fields are filled by appMain before saveCrash reads them.
        /// </summary>
        private static string crashReportFilePath;
        private static int buildVersion;
        private static string platform;

        static int Main(string[] args)
        {
            Directory.CreateDirectory(appDataDir);
            // Truncates the log so it holds only this run. This must follow CreateDirectory and
            // precede any log call, since log only appends.
            File.WriteAllText(Path.Combine(appDataDir, "logs.txt"), string.Empty);

            try
            {
                return appMain(args);
            }
            catch(Exception e)
            {
                // This also catches an IndexOutOfRangeException when "start" is given fewer than
                // four further arguments.
                log(e.ToString());
                return 1;
            }
        }

        private static void saveCrash()
        {
            // Makes one folder per crash, named from local time as year, day, month, then hours,
            // minutes and seconds.
            var crashDirPath = Path.Combine(appDataDir, DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss"));
            Directory.CreateDirectory(crashDirPath);
            File.WriteAllText(Path.Combine(crashDirPath, "crash.txt"), "Build: " + buildVersion + "\n"
                + "Platform: " + platform);

            // copy log
            File.Copy(crashReportFilePath, Path.Combine(crashDirPath, Path.GetFileName(crashReportFilePath)));

            // copy ini files
            var allFiles = Directory.EnumerateFiles("System", "*.ini", SearchOption.TopDirectoryOnly);
            foreach (var file in allFiles)
            {
                // The "*.ini" pattern can also match longer extensions such as ".ini2", so this
                // keeps only an exact ".ini" match, in any letter case.
                if (Path.GetExtension(file).ToLower() == ".ini")
                {
                    File.Copy(file, Path.Combine(crashDirPath, Path.GetFileName(file)));
                }
            }

            // copy gothic_errorlog.txt if exists
            var gothicErrorLogPath = Path.Combine("System", "gothic_errorlog.txt");
            if (File.Exists(gothicErrorLogPath))
            {
                File.Copy(gothicErrorLogPath, Path.Combine(crashDirPath, Path.GetFileName(gothicErrorLogPath)));
            }
        }

        /// <summary>
        /// msg is used as a format string only when args are given, so braces in a logged path or
        /// exception text are written as they are.
        /// </summary>
        public static void log(string msg, params object[] args)
        {
            var time = DateTime.Now.ToLongTimeString();
            msg = time + " " + (args.Length > 0 ? string.Format(msg, args) : msg);
            Console.WriteLine(msg);
            File.AppendAllText(Path.Combine(appDataDir, "logs.txt"), msg + Environment.NewLine);
        }

        static int appMain(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("pass arguments!");
                return 1;
            }

            if (args[0] == "start")
            {
                // Parse data
                log("Arguments: " + Environment.CommandLine);
                // Expected arguments are start, PID, report file path, build version and platform,
                // in that order.
                if (!int.TryParse(args[1], out int pid))
                {
                    log("Error: Cannot parse PID: " + args[1]);
                    return 1;
                }
                crashReportFilePath = args[2];
                if (!int.TryParse(args[3], out buildVersion))
                {
                    log("Error: Cannot parse build version: " + args[3]);
                    return 1;
                }
                platform = args[4];

                log("PID: " + pid.ToString());
                log("Crash report path: " + crashReportFilePath);
                log("Game platform: " + platform);
                log("Build version: " + buildVersion.ToString());

                // Clear content of crash report file
                File.WriteAllText(crashReportFilePath, string.Empty);
                log("Crash report file cleared.");

                // Find process by pid
                log("Finding process by PID: " + pid);
                var g2process = Process.GetProcessById(pid);
                if (g2process == null)
                {
                    log("Error: Process not found!");
                    return 1;
                }
                log("Detected game process!");

                // Wait for process to finish
                log("Waiting for game process to finish...");
                // Blocks with no timeout until the game exits.
                g2process.WaitForExit();
                log("Game process finished!");

                // Look for crash data
                log("Looking for crash information");
                if (File.Exists(crashReportFilePath))
                {
                    var content = File.ReadAllBytes(crashReportFilePath);
                    // An existing but empty report is treated as a normal exit with no crash.
                    if (content.Length != 0)
                    {
                        log("Storing crash report");
                        saveCrash();
                    }
                    else
                    {
                        log("Crash report file is empty, no crash occured");
                    }
                }
                else
                {
                    log("Crash report file does not exists");
                }
                log("Done");
                return 0;
            }
            // Any first argument other than "start" exits with 1 and does nothing else.
            return 1;
        }
    }
}
