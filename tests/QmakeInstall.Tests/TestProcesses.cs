using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// the tests share processes and the registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QmakeInstall.Tests
{
    internal static class TestProcesses
    {
        // starts a copy of sleep under the given file name, outside the program's folder
        public static Process StartSleepAs(string fileName)
        {
            string dir = Path.Combine(Path.GetTempPath(), "QmakeInstall.Tests");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, fileName);
            // Overwrites the copy left by earlier runs; this needs /bin/sleep on the host.
            File.Copy("/bin/sleep", exe, true);
            // Sleeps 60 seconds, long enough to outlast any test.
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        public static void End(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Waits even after Kill so the process is gone before the next test starts.
            process.WaitForExit();
        }

        // answers each MessageBox that the call shows with the given result; returns their captions
        public static List<string> AnswerDialogs(DialogResult answer, Action call)
        {
            var captions = new List<string>();
            // This Windows Forms timer ticks on the message loop that a modal MessageBox runs, so
            // it fires while call is blocked.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Copied first because answering a form closes it and changes OpenForms.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // A dialog still open at the next tick would be recorded twice.
                        captions.Add(form.Text);
                        form.DialogResult = answer;
                    }
                };
                timer.Start();
                call();
            }
            return captions;
        }
    }
}
