/*
 * Queues log messages from any thread and writes them to one file in the application directory on
 * a background thread. The first use of Instance builds the single Logger, and its constructor
 * starts the writer thread. Write filters by level and enqueues a Log under a lock on the shared
 * queue. Run polls that queue every 500 ms, appends each entry and trims the file when it grows
 * past 2 MB. WriteToConsole is a separate static helper that prints timestamped, coloured text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

namespace DalnoLia.Utils
{
    /// <summary>
    /// Logger class. Log all messages to file
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Run joins logDir and logFile by plain string concatenation, so any path separator must
        /// already be at the end of logDir.
        /// </summary>
        public static string logDir = "";
        public static string logFile = "";
        private static DateTime startTime = DateTime.Now;
        private static Queue<Log> logQueue = new Queue<Log>();
        /// <summary>
        /// Write drops any message whose level compares lower than this, so by default only entries
        /// at LogOnlyErrors or above are queued.
        /// </summary>
        public static Utils.LogLevel logLevel = Utils.LogLevel.LogOnlyErrors;

        /// <summary>
        /// The writer loop checks this flag once per pass, so setting it to true ends the thread
        /// after the current pass and its sleep.
        /// </summary>
        public bool bStop;
        private static Logger instance = null;
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024 bytes.
        /// </summary>
        private const int MAX_SIZE = 2097152; // 2 MB

        private Logger()
        {
            // Запускаємо записувач
            Thread writer = new Thread(Run);
            writer.Start();
            if (!Directory.Exists(Utils.appDirPath))
                Directory.CreateDirectory(Utils.appDirPath);

            logDir = Utils.appDirPath;
            logFile = "log.txt";
        }

        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    // Constructing the logger starts the writer thread, so it runs from the first
                    // access to Instance.
                    instance = new Logger();
                    if (logQueue == null)
                        logQueue = new Queue<Log>();
                }
                return instance;
            }
        }

        public void Write(string message, Utils.LogLevel level)
        {
            // Levels below logLevel are dropped before a Log is built, so skipped messages cost
            // no timestamp.
            if (level < logLevel)
                return;
            // дадамо записи
            lock (logQueue)
            {
                logQueue.Enqueue(new Log(message));
            }
        }
        /// <summary>
        /// Метод, що запускається окремим потоком для запису журналу в файл
        /// </summary>
        private void Run()
        {
            try
            {
                // The loop ends only when bStop is set or the application is closing. Any
                // exception drops the entry being written, and the loop goes on.
                while (!bStop && !Utils.isAppClosing)
                {
                    try
                    {
                        // Each entry reopens the file in append mode and is followed by a 500 ms
                        // sleep, so a backlog drains at about two entries per second.
                        while (logQueue.Count > 0)
                        {
                            Log log;
                            lock (logQueue)
                            {
                                log = logQueue.Dequeue();
                            }
                            string fullName = logDir + logFile;
                            using (FileStream fs = File.Open(fullName, FileMode.Append, FileAccess.Write))
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                sw.WriteLine($"[{log.LogDate} {log.LogTime}]\t{log.Message}");
                            }

                            FileInfo fileInfo = new FileInfo(fullName);
                            // Trimming keeps the newest 90% of the limit. For example, a
                            // 2,097,200-byte file gives bufferSize = (int)1,887,436.8 = 1,887,436.
                            // The tail of that size is read from the end, and the file is
                            // recreated holding only those bytes. The cut can fall in the middle
                            // of a line.
                            if (fileInfo.Exists && fileInfo.Length > MAX_SIZE)
                            {
                                int bufferSize = (int)(MAX_SIZE * 0.9);
                                byte[] buffer = new byte[bufferSize];
                                using (FileStream readStream = new FileStream(fullName, FileMode.Open, FileAccess.Read))
                                {
                                    readStream.Seek(-bufferSize, SeekOrigin.End);
                                    readStream.Read(buffer, 0, bufferSize);
                                }
                                // Записуємо дані в файл
                                using (FileStream writeStream = new FileStream(fullName, FileMode.Create, FileAccess.Write))
                                {
                                    writeStream.Write(buffer, 0, bufferSize);
                                }
                            }
                            Thread.Sleep(500);
                        }
                    }
                    catch (Exception) { }
                    // This sleep sets the polling interval when the queue is empty.
                    Thread.Sleep(500);
                }

            }
            catch (Exception) { }
        }

        private bool WriteToFile()
        {
            return false;
        }
        /// <summary>
        /// Запис у форматі LogYear_LogMonth-day.log
        /// </summary>
        private void WriteToFormatedFile()
        {
            // Each entry goes to a file named from its own date, then an underscore, then logFile,
            // so entries are split into one file per day.
            while (logQueue.Count > 0)
            {
                Log log = logQueue.Dequeue();
                // Файл з повним шляга
                using (FileStream fs = File.Open(logDir + log.LogDate + "_" + logFile, FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine($"{log.LogTime}\t{log.Message}");
                }
                Thread.Sleep(10);
            }
        }

        public static void WriteToConsole(string text, ConsoleColor color = ConsoleColor.White)
        {
            try
            {
                // The timestamp is written before the colour changes, so only the message text is
                // coloured. ResetColor then restores the console defaults for later output.
                Console.Write(DateTime.Now.ToString("[HH:mm:ss.fff]   "));
                Console.ForegroundColor = color;
                // Null characters are removed before printing. Any exception here, including one
                // from a null text, is swallowed.
                Console.WriteLine(text.Replace("\0",""));
                Console.ResetColor();
            }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Holds one queued entry. Its date and time are taken when it is constructed on the calling
    /// thread, so they record when Write was called, not when the writer thread stored it.
    /// </summary>
    public class Log
    {
        private string message;
        private string logtime;
        private string logdate;

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }
        public string LogTime
        {
            get
            {
                return logtime;
            }
            set
            {
                logtime = value;
            }
        }
        public string LogDate
        {
            get
            {
                return logdate;
            }
            set
            {
                logdate = value;
            }
        }
        public Log(string message)
        {
            Message = message;
            LogDate = Utils.GetDateString(DateTime.Now);
            // The managed thread id of the caller is added in brackets after the millisecond time.
            LogTime = DateTime.Now.ToString("HH:mm:ss.fff") + $" [{Thread.CurrentThread.ManagedThreadId}]";
        }
    }
}
