/*
 * Checks that SetAutostart writes a QmakeHTTPd value ending in QmakeHttpd.exe under the machine
 * Run key, that ResetAutostart clears it, and that the flag follows both calls.
 */
using Microsoft.Win32;
using Xunit;

namespace QmakeInstall.Tests
{
    public class AutostartTests
    {
        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void SetAndResetAutostart()
        {
            // Windows always has the Run key; Mono's registry may not
            Registry.LocalMachine.CreateSubKey(RunKeyPath).Close();

            Assert.True(QmakeHttpdServer.SetAutostart());
            Assert.True(QmakeHttpdServer.IsAutostart);
            using (RegistryKey runKey = Registry.LocalMachine.OpenSubKey(RunKeyPath))
            {
                Assert.EndsWith("QmakeHttpd.exe", (string)runKey.GetValue("QmakeHTTPd"));
            }

            Assert.True(QmakeHttpdServer.ResetAutostart());
            Assert.False(QmakeHttpdServer.IsAutostart);

            // A reset straight after a reset must fail and leave a non-empty ErrorMsg.
            Assert.False(QmakeHttpdServer.ResetAutostart());
            Assert.False(string.IsNullOrEmpty(QmakeHttpdServer.ErrorMsg));
        }
    }
}
