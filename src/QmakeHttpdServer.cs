/*
 * Controls a separate server process from an installer. It checks whether a process named by
 * QMAKEHTTPD_PROCESS_NAME is running and launches that executable from the installer's own
 * directory. It sends the server start, stop, shutdown and show-results commands as WM_COPYDATA
 * messages to its window, and can kill it by name. It also adds, checks or removes its entry in
 * the machine-wide Run registry key. Every member is static; each operation returns a bool, and on
 * an exception it stores the message in one shared error field instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;
using System.Windows.Forms;

namespace QmakeInstall
{
    public class QmakeHttpdServer
    {
        /// <summary>
        /// WM_COPYDATA is the Win32 message that passes a COPYDATASTRUCT to a window owned by
        /// another process.
        /// </summary>
        private const int WM_COPYDATA = 0x4a;

        /// <summary>
        /// Each command code travels in dwData of the message, so the receiving window must use the
        /// same numbers or it will not recognise the command.
        /// </summary>
        private const int QMAKEHTTPD_SHUTDOWN = 333;
        private const int QMAKEHTTPD_STOP = 334;
        private const int QMAKEHTTPD_START = 335;
        private const int QMAKEHTTPD_SHOW_QUIZ_RESULTS = 336;

        /// <summary>
        /// Has no ".exe" extension because it is compared with process names; GetServerExeFileName
        /// appends the extension to build the path.
        /// </summary>
        private const string QMAKEHTTPD_PROCESS_NAME = "QmakeHttpd";
        /// <summary>
        /// FindWindow matches both the class name and the window title, so both must equal what the
        /// server window registers.
        /// </summary>
        private const string QMAKEHTTPD_CLASSNAME = "QmakeHttpdGui";
        private const string QMAKEHTTPD_WINDOWNAME = "QmakeHttpdGui";

        private const string QMAKEHTTPD_APPLICATION_NAME = "QmakeHTTPd";
        /// <summary>
        /// Autostart is written under HKEY_LOCAL_MACHINE, so opening this key for writing needs
        /// rights to that hive.
        /// </summary>
        private const string QMAKEHTTPD_REGISTRY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Only the catch blocks assign it and a later success never clears it, so it is meaningful
        /// only right after a call returned false.
        /// </summary>
        private static string _ErrorMsg;    // contains the error description, if any

        /// <summary>
        /// The field order mirrors the native COPYDATASTRUCT that WM_COPYDATA expects: a
        /// pointer-sized value, a byte count, then a data pointer.
        /// </summary>
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);


        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The command is carried entirely by msgID in dwData, with a byte count of 0 and no data
        /// pointer. The struct is copied into unmanaged memory because lparam must be a pointer to
        /// it. SendMessage blocks until the server window has handled the message, and only a
        /// return value of 1 counts as success before the buffer is freed.
        /// </summary>
        private static bool SendMessageToServer(int msgID)
        {
            bool retVal = false;
            // structure for sending process info to other process
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = (IntPtr) msgID;
            cds.cbData = 0;
            cds.lpData = IntPtr.Zero;

            IntPtr hwnd = FindWindow(QMAKEHTTPD_CLASSNAME, QMAKEHTTPD_WINDOWNAME);

            IntPtr cdsIp = Marshal.AllocCoTaskMem(Marshal.SizeOf(cds));
            Marshal.StructureToPtr(cds, cdsIp, false);
            if ((int)SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, cdsIp) == 1)
            {
                retVal = true;
            }
            Marshal.FreeCoTaskMem(cdsIp);

            return retVal;
        }

        /// <summary>
        /// Uses the directory of the running installer, e.g. C:\App\Setup.exe gives
        /// C:\App\QmakeHttpd.exe, so the server executable must sit beside it.
        /// </summary>
        private static string GetServerExeFileName()
        {
            string installRoot = Path.GetDirectoryName(Application.ExecutablePath);
            string exe = installRoot + @"\" + QMAKEHTTPD_PROCESS_NAME + ".exe";

            return exe;
        }

        /// <summary>
        /// Checks only that a process of that name exists, not that its window can be found.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                return QmakeInstallMain.CheckProcessRunning(QMAKEHTTPD_PROCESS_NAME);
            }
        }

        /// <summary>
        /// When the server is not running, it launches the executable and returns true at once
        /// without waiting for it to start. When it is already running, it sends the start command
        /// and returns the server's answer; a failed launch ends in the catch and returns false.
        /// </summary>
        public static bool Start()
        {
            try
            {
                if (!IsRunning)
                {
                    string exe = GetServerExeFileName();
                    Process.Start(exe);
                    return true;
                }
                return SendMessageToServer(QMAKEHTTPD_START);
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Returns false both when the server is not running and when it does not answer 1, so the
        /// caller cannot tell these cases apart.
        /// </summary>
        public static bool Stop()
        {
            try
            {
                if (IsRunning)
                {
                    return SendMessageToServer(QMAKEHTTPD_STOP);
                }
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// ActionsBeforeInstall falls back to Kill when this returns false.
        /// </summary>
        public static bool Exit()
        {
            try
            {
                if (IsRunning)
                {
                    return SendMessageToServer(QMAKEHTTPD_SHUTDOWN);
                }
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Kills every process with the server name and still returns true when none exist. An
        /// exception on one process leaves the remaining ones untouched and returns false.
        /// </summary>
        public static bool Kill()
        {
            try
            {
                Process[] prs = Process.GetProcessesByName(QMAKEHTTPD_PROCESS_NAME);
                foreach (Process pr in prs)
                {
                    pr.Kill();
                }
                return true;
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        public static bool ShowQuizResults()
        {
            try
            {
                if (IsRunning)
                {
                    return SendMessageToServer(QMAKEHTTPD_SHOW_QUIZ_RESULTS);
                }
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// True only if the Run key opens and holds a value with this name; the stored path is not
        /// compared with the current executable.
        /// </summary>
        public static bool IsAutostart
        {
            get
            {
                try
                {
                    RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                                QMAKEHTTPD_REGISTRY_PATH);
                    if (regKey != null)
                    {
                        if (regKey.GetValue(QMAKEHTTPD_APPLICATION_NAME) != null)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _ErrorMsg = ex.Message;
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the key for writing and stores the full executable path, replacing any earlier
        /// value with the same name.
        /// </summary>
        public static bool SetAutostart()
        {
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                            QMAKEHTTPD_REGISTRY_PATH, true);
                if (regKey != null)
                {
                    string exe = GetServerExeFileName();
                    regKey.SetValue(QMAKEHTTPD_APPLICATION_NAME, exe);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// DeleteValue with one argument throws when the value is absent, so removing a missing
        /// entry ends in the catch and returns false.
        /// </summary>
        public static bool ResetAutostart()
        {
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                                            QMAKEHTTPD_REGISTRY_PATH, true);
                if (regKey != null)
                {
                    regKey.DeleteValue(QMAKEHTTPD_APPLICATION_NAME);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Null until the first caught exception.
        /// </summary>
        public static string ErrorMsg
        {
            get { return _ErrorMsg; }
        }
    }
}
