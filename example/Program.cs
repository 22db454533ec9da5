/*
 * Command-line driver that maps its first argument to either the pre-install check or one
 * QmakeHttpdServer call. It prints the string or boolean result, then prints ErrorMsg whenever it
 * is not null. Exit code 2 means the arguments were not recognised.
 */
using System;
using Microsoft.Win32;

using QmakeInstall;

namespace QmakeInstallExample
{
    // does the part of QmakeInstall's callers: QuizFaber's installer and QuizFaber itself
    public class Program
    {
        private const string USAGE = "usage: QmakeInstallExample before-install LANG | start | stop | exit | kill | show-results | running | autostart | set-autostart | reset-autostart";
        private const string RUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public static int Main(string[] args)
        {
            // With no arguments the command is "", which matches no case, so the default branch
            // prints usage.
            string command = args.Length > 0 ? args[0] : "";
            // The LANG argument is required and nothing may follow it; any other count reaches the
            // switch, which has no before-install case, so it gets usage and 2.
            if (command == "before-install" && args.Length == 2)
            {
                Console.WriteLine(new QmakeInstallMain().ActionsBeforeInstall(args[1]));
                return 0;
            }
            // Windows always has the Run key; Mono's registry may not
            if (command.EndsWith("autostart") && Registry.LocalMachine.OpenSubKey(RUN_KEY) == null)
            {
                // Only the key's existence is needed, so the handle CreateSubKey returns is closed
                // at once.
                Registry.LocalMachine.CreateSubKey(RUN_KEY).Close();
            }

            bool result;
            switch (command)
            {
                case "start": result = QmakeHttpdServer.Start(); break;
                case "stop": result = QmakeHttpdServer.Stop(); break;
                case "exit": result = QmakeHttpdServer.Exit(); break;
                case "kill": result = QmakeHttpdServer.Kill(); break;
                case "show-results": result = QmakeHttpdServer.ShowQuizResults(); break;
                case "running": result = QmakeHttpdServer.IsRunning; break;
                case "autostart": result = QmakeHttpdServer.IsAutostart; break;
                case "set-autostart": result = QmakeHttpdServer.SetAutostart(); break;
                case "reset-autostart": result = QmakeHttpdServer.ResetAutostart(); break;
                default:
                    Console.Error.WriteLine(USAGE);
                    return 2;
            }
            Console.WriteLine(result);
            // ErrorMsg is printed even after a true result, so a stale message from an earlier
            // call would show too.
            if (QmakeHttpdServer.ErrorMsg != null)
            {
                Console.WriteLine(QmakeHttpdServer.ErrorMsg);
            }
            // A false result still exits with 0; only unrecognised arguments give 2.
            return 0;
        }
    }
}
