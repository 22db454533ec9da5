/*
 * Starts the real QmakeHttpd server and drives it through QmakeHttpdServer and the pre-install
 * check, asserting each boolean or string result and whether the process exits. The tests run one
 * at a time because they share processes and the registry.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QmakeInstall.Tests
{
    public class ServerTests
    {
        // starts the server beside the program and waits until its window is open
        private static Process StartServer()
        {
            Assert.True(QmakeHttpdServer.Start());
            Assert.True(QmakeHttpdServer.IsRunning);
            // Polls up to 100 times at 50 ms, about five seconds, for the QmakeHttpdGui window; if
            // it never appears the loop simply ends and the test goes on.
            for (int i = 0; i < 100 && QmakeHttpdServer.FindWindow("QmakeHttpdGui", "QmakeHttpdGui") == IntPtr.Zero; i++)
            {
                Thread.Sleep(50);
            }
            // Throws IndexOutOfRangeException if no process named QmakeHttpd exists.
            return Process.GetProcessesByName("QmakeHttpd")[0];
        }

        [Fact]
        public void StartStopShowResultsAndExit()
        {
            Process server = StartServer();

            // A second Start while the server runs must still report true.
            Assert.True(QmakeHttpdServer.Start());
            Assert.True(QmakeHttpdServer.Stop());
            Assert.True(QmakeHttpdServer.ShowQuizResults());
            Assert.True(QmakeHttpdServer.Exit());
            Assert.True(server.WaitForExit(5000));

            // Once the process has exited, Stop, Exit and ShowQuizResults must each return false.
            Assert.False(QmakeHttpdServer.Stop());
            Assert.False(QmakeHttpdServer.Exit());
            Assert.False(QmakeHttpdServer.ShowQuizResults());
        }

        [Fact]
        public void PreInstallCheckAnsweredNoKeepsTheServer()
        {
            Process server = StartServer();
            try
            {
                string result = null;
                var captions = TestProcesses.AnswerDialogs(DialogResult.No,
                    () => result = new QmakeInstallMain().ActionsBeforeInstall("eng"));

                Assert.Equal(new[] { "Question" }, captions);
                Assert.Equal("ABORT", result);
                // Answering No must leave the server running, so finally ends it.
                Assert.False(server.HasExited);
            }
            finally
            {
                TestProcesses.End(server);
            }
        }

        [Fact]
        public void PreInstallCheckAnsweredYesShutsTheServerDown()
        {
            Process server = StartServer();
            string result = null;
            TestProcesses.AnswerDialogs(DialogResult.Yes,
                () => result = new QmakeInstallMain().ActionsBeforeInstall("eng"));

            Assert.Equal("OK", result);
            Assert.True(server.WaitForExit(5000));
        }

        [Fact]
        public void PreInstallCheckKillsAServerWithoutWindow()
        {
            // This sleep copy named QmakeHttpd.exe has no window, yet answering Yes must still end
            // it within five seconds.
            Process server = TestProcesses.StartSleepAs("QmakeHttpd.exe");
            string result = null;
            TestProcesses.AnswerDialogs(DialogResult.Yes,
                () => result = new QmakeInstallMain().ActionsBeforeInstall("eng"));

            Assert.Equal("OK", result);
            Assert.True(server.WaitForExit(5000));
        }
    }
}
