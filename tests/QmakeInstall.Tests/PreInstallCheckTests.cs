/*
 * Runs the pre-install check inside TestProcesses.AnswerDialogs, which answers each open dialog
 * and collects captions. It expects OK with no dialog when nothing relevant runs, and ABORT after
 * one dialog captioned in the given language while a process named QuizFaber runs.
 */
using System.Windows.Forms;
using Xunit;

namespace QmakeInstall.Tests
{
    public class PreInstallCheckTests
    {
        [Fact]
        public void NothingRunningGivesOkWithoutDialog()
        {
            string result = null;
            var captions = TestProcesses.AnswerDialogs(DialogResult.Cancel,
                () => result = new QmakeInstallMain().ActionsBeforeInstall("ita"));

            Assert.Equal("OK", result);
            Assert.Empty(captions);
        }

        [Theory]
        [InlineData("ita", "Errore", false)]
        [InlineData("fra", "Erreur", true)]
        [InlineData("deu", "Error", false)]
        public void QuizFaberRunningWarnsInTheLanguageAndAborts(string lang, string caption, bool retry)
        {
            var quizFaber = TestProcesses.StartSleepAs("QuizFaber");
            try
            {
                string result = null;
                var captions = TestProcesses.AnswerDialogs(retry ? DialogResult.Retry : DialogResult.Cancel,
                    () => result = new QmakeInstallMain().ActionsBeforeInstall(lang));

                // Even Retry, used for fra, yields ABORT, since the QuizFaber process is still
                // alive.
                Assert.Equal(new[] { caption }, captions);
                Assert.Equal("ABORT", result);
            }
            finally
            {
                TestProcesses.End(quizFaber);
            }
        }
    }
}
