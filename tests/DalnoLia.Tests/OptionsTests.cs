/*
 * Checks that Logger keeps writing after one failed attempt to open its log file. A folder is put
 * where the file should be, an entry is written, the folder is removed, and a later entry must
 * then reach a newly created file. Logger's static folder and file name are restored afterwards
 * for the other tests.
 */
using System.IO;
using System.Threading;
using DalnoLia.Utils;
using Xunit;

namespace DalnoLia.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void LogWriterGoesOnAfterTheLogFileFailsToOpen()
        {
            Logger log = Logger.Instance;
            string strOldDir = Logger.logDir, strOldFile = Logger.logFile;
            string strDir = Path.Combine(Path.GetTempPath(), "rrc-log-" + Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            // A folder where the log file should be: opening it for append fails.
            Directory.CreateDirectory(strDir + "log.txt");
            try
            {
                Logger.logDir = strDir;
                Logger.logFile = "log.txt";
                log.Write("lost entry", Utils.Utils.LogLevel.ERROR);
                // Gives the writer time to meet the failing open before the folder is removed.
                Thread.Sleep(1500);
                Directory.Delete(strDir + "log.txt");
                log.Write("later entry", Utils.Utils.LogLevel.ERROR);
                // Polls for the file for up to ten seconds, 40 times 250 ms.
                for (int i = 0; i < 40 && !File.Exists(strDir + "log.txt"); i++)
                    Thread.Sleep(250);
                // A further wait before the file's text is read.
                Thread.Sleep(250);
                Assert.True(File.Exists(strDir + "log.txt"));
                Assert.Contains("later entry", File.ReadAllText(strDir + "log.txt"));
            }
            finally
            {
                Logger.logDir = strOldDir;
                Logger.logFile = strOldFile;
            }
        }
    }
}
