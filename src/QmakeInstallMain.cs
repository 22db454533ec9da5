/*
 * Runs pre-install checks with localized dialogs and returns "OK" or "ABORT" to the caller.
 * ActionsBeforeInstall first builds the language table. It then refuses to continue while the
 * process named by QUIZFABER_PROCESS_NAME is running, allowing the user one retry. Next, with the
 * user's consent, it closes the server through QmakeHttpdServer, moving from a shutdown message to
 * killing the process. The dialog helpers read their captions and texts from translateTable, so
 * InitLanguages must run before any of them.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;

using System.Windows.Forms;

namespace QmakeInstall
{
    public class QmakeInstallMain
    {
        /// <summary>
        /// Matched case-insensitively against Process.ProcessName, which carries no ".exe"
        /// extension.
        /// </summary>
        private const string	QUIZFABER_PROCESS_NAME="QuizFaber";

        /// <summary>
        /// Maps a language code to a Hashtable of message keys and texts; each InitLanguages call
        /// replaces it with a new one.
        /// </summary>
        private Hashtable translateTable;

        private const string	QUESTION_ITA = "Domanda";
        private const string	ERROR_ITA = "Errore";
        private const string	ASK_CLOSE_SERVER_ITA = @"Il server di QuizFaber server è ancora attivo. Per procedere con l'installazione, il server deve essere chiuso. Chiuderlo ora?";
        private const string	ERROR_CLOSE_SERVER_ITA = @"Impossibile terminare il server di QuizFaber: chiuderlo manualmente e riprovare l'installazione";
        private const string	ERROR_CLOSE_QUIZFABER_ITA = @"QuizFaber è ancora aperto. Per procedere con l'installazione, chiuderlo e dopo premere il pulsante ""Riprova""...";

        private const string	QUESTION_ENG = "Question";
        private const string	ERROR_ENG = "Error";
        private const string	ASK_CLOSE_SERVER_ENG = @"QuizFaber server is still active. To proceed installation, the server must be closed. Close it now?";
        private const string	ERROR_CLOSE_SERVER_ENG = @"Unable to shutdown QuizFaber server : manually close it and then launch again installation";
        private const string	ERROR_CLOSE_QUIZFABER_ENG = @"QuizFaber is still running. To proceed installation, close it and then press the ""Retry"" button...";

        private const string	QUESTION_FRA = "Question";
        private const string	ERROR_FRA = "Erreur";
        private const string    ASK_CLOSE_SERVER_FRA = @"Le serveur de  QuizFaber est toujours actif. Pour réaliser l'installation, le serveur doit être fermé. Le fermer maintenant?";
        private const string	ERROR_CLOSE_SERVER_FRA = @"Impossible d'arrêter le serveur de QuizFaber: le fermer manuellement, puis relancer l'installation";
        private const string	ERROR_CLOSE_QUIZFABER_FRA = @"QuizFaber fonctionne  toujours. Pour faire l'installation, fermez-le puis appuyer sur le bouton ""Refaire""...";

        /// <summary>
        /// Builds tables under "ita", "fra" and "eng" with the same five keys. Any other code is
        /// added as an extra key pointing to the English table, e.g. "deu" shows English texts. The
        /// three known codes are left out of that step because adding an existing key to a
        /// Hashtable throws.
        /// </summary>
        private void InitLanguages(string lang)
        {
            translateTable = new Hashtable();
            Hashtable itaList = new Hashtable();
            itaList.Add("QUESTION", QUESTION_ITA);
            itaList.Add("ERROR", ERROR_ITA);
            itaList.Add("ASK_CLOSE_SERVER", ASK_CLOSE_SERVER_ITA);
            itaList.Add("ERROR_CLOSE_SERVER", ERROR_CLOSE_SERVER_ITA);
            itaList.Add("ERROR_CLOSE_QUIZFABER", ERROR_CLOSE_QUIZFABER_ITA);
            translateTable.Add("ita", itaList);

            Hashtable fraList = new Hashtable();
            fraList.Add("QUESTION", QUESTION_FRA);
            fraList.Add("ERROR", ERROR_FRA);
            fraList.Add("ASK_CLOSE_SERVER", ASK_CLOSE_SERVER_FRA);
            fraList.Add("ERROR_CLOSE_SERVER", ERROR_CLOSE_SERVER_FRA);
            fraList.Add("ERROR_CLOSE_QUIZFABER", ERROR_CLOSE_QUIZFABER_FRA);
            translateTable.Add("fra", fraList);

            Hashtable engList = new Hashtable();
            engList.Add("QUESTION", QUESTION_ENG);
            engList.Add("ERROR", ERROR_ENG);
            engList.Add("ASK_CLOSE_SERVER", ASK_CLOSE_SERVER_ENG);
            engList.Add("ERROR_CLOSE_SERVER", ERROR_CLOSE_SERVER_ENG);
            engList.Add("ERROR_CLOSE_QUIZFABER", ERROR_CLOSE_QUIZFABER_ENG);
            translateTable.Add("eng", engList);

            // default language is English (for now)
            if ((lang != "eng") && (lang != "ita") && (lang != "fra"))
            {
                translateTable.Add(lang, engList);
            }
        }

        public string ActionsBeforeInstall(string lang)
        {
            InitLanguages(lang);

            // QuizFaber must be closed
            if (CheckProcessRunning(QUIZFABER_PROCESS_NAME))
            {
                // Cancel aborts. Retry allows exactly one more check, so if the process is still
                // open the method aborts without showing the dialog again.
                if (!WarningQuizFaberRunning(lang))
                {
                    return "ABORT";
                }

                // user pressed retry: check again...
                if (CheckProcessRunning(QUIZFABER_PROCESS_NAME))
                {
                    return "ABORT";
                }
            }

            if (QmakeHttpdServer.IsRunning)
            {
                // Yes first asks the server to shut down. Only if Exit does not report success
                // does it wait 500 ms and kill the process by name. Kill also returns true when
                // the process has already exited during that wait.
                if(QueryCloseServer(lang))
                {
                    // first attempt to close it
                    if (!QmakeHttpdServer.Exit())
                    {
                        // wait for few millisecs
                        Thread.Sleep(500);

                        // if server process continues to be running, kill it
                        if (!QmakeHttpdServer.Kill())
                        {
                            // Reached only when killing raised an exception; the dialog tells the
                            // user to close the server manually.
                            ErrorServerNotClosed(lang);
                            return "ABORT";
                        }
                        // This 500 ms pause follows only a kill; after a successful Exit the
                        // method returns "OK" with no wait.
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    // Answering No aborts, because installation cannot proceed while the server is
                    // open.
                    return "ABORT";
                }
            }
            return "OK";
        }

        /// <summary>
        /// Returns true only for Yes. If lang had no table, the caption and text would stay empty,
        /// but after InitLanguages every non-null code has one.
        /// </summary>
        private bool QueryCloseServer(string lang)
        {
            string question = "";
            string query = "";
            Hashtable list = (Hashtable)translateTable[lang];
            if (list != null)
            {
                question = (string)list["QUESTION"];
                query = (string)list["ASK_CLOSE_SERVER"];
            }
            if (MessageBox.Show(query, question, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Offers only an OK button; the caller aborts once it is dismissed.
        /// </summary>
        private void ErrorServerNotClosed(string lang)
        {
            string error = "";
            string errorStr = "";
            Hashtable list = (Hashtable)translateTable[lang];
            if (list != null)
            {
                error = (string)list["ERROR"];
                errorStr = (string)list["ERROR_CLOSE_SERVER"];
            }
            MessageBox.Show(errorStr, error, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Retry returns true and any other result returns false, which the caller treats as an
        /// abort.
        /// </summary>
        private bool WarningQuizFaberRunning(string lang)
        {
            string error = "";
            string errorStr = "";
            Hashtable list = (Hashtable)translateTable[lang];
            if (list != null)
            {
                error = (string)list["ERROR"];
                errorStr = (string)list["ERROR_CLOSE_QUIZFABER"];
            }
            if (MessageBox.Show(errorStr, error, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
            {
                return true;
            }
            return false;
        }

        // check if a process is running
        public static bool CheckProcessRunning(string processName)
        {
            // QmakeHttpdServer.IsRunning also relies on this method. It lowercases both names and
            // stops at the first match, e.g. "qmakehttpd" matches a process named "QmakeHttpd".
            // When no process matches, the result stays false.
            bool retVal = false;

            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.ProcessName.ToLower().Equals(processName.ToLower()))
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }
    }
}
