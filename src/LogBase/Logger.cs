/*
 * Queues log messages from any thread and handles them one at a time on a background task. Each
 * public logging method wraps its message in a LogJob and adds it to a blocking collection.
 * TaskLoop takes the jobs in order. It first trims the oldest lines of LogText down to
 * MaxNumberOfLines, then appends Info messages to LogText and writes Warning, Error and Debug
 * messages to the console. Setters raise PropertyChanged so bound views follow LogText. The
 * finalizer marks the collection complete, which lets the loop end once the queued jobs are
 * drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace mibelia.LogBase
{
    public class Logger : ILogger
    {   //https://codereview.stackexchange.com/questions/26890/concurrent-operations-with-loginfo-saveasync-and-loginfoasync/89713#89713
        #region task
        /// <summary>
        /// Unbounded queue between the calling threads and the single consumer in TaskLoop; jobs
        /// leave in the order they were added.
        /// </summary>
        BlockingCollection<LogJob> bc = new BlockingCollection<LogJob>();
        /// <summary>
        /// Static, so one lock is shared by every Logger instance and serializes the property
        /// setters across all of them.
        /// </summary>
        private static readonly object _locker = new object();

        #endregion

        #region Initialization
        /// <summary>
        /// Ctor
        /// </summary>
        public Logger()
        {
            // The consumer starts at construction, so messages logged right after creation are
            // queued and processed without a separate start call.
            StartTaskLoop();
        }
        /// <summary>
        /// Dtor
        /// </summary>
        ~Logger()
        {
            // CompleteAdding lets GetConsumingEnumerable in TaskLoop finish after the remaining
            // jobs, which ends the background task.
            StopTaskLoop();
        }
        /// <summary>
        /// Task that is executed initially
        /// </summary>
        private void StartTaskLoop()
        {
            try
            {
                // StartNew runs TaskLoop on a thread-pool thread and the returned Task is not
                // kept; the catch here covers only scheduling, not exceptions raised later inside
                // TaskLoop.
                Task.Factory.StartNew(() =>
                   {
                       TaskLoop();
                   });
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Logger - Error while creating the logging task: {0}", ex.Message));
            }
        }
        /// <summary>
        /// Stops the logging task
        /// </summary>
        private void StopTaskLoop()
        {
            try
            {
                if (bc != null)
                {
                    // After this call, further Add calls on the collection throw
                    // InvalidOperationException.
                    bc.CompleteAdding();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Logger - Error while stopping the logging task: {0}", ex.Message));
            }
        }
        #endregion
        #region members and property

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Counts newline characters plus one, so a trailing newline adds an empty last line: the
        /// text a, newline, b, newline has two newlines and gives 3. Null or empty gives 0.
        /// </summary>
        private static int CountLines(string str)
        {
            if (str == null || str == string.Empty) return 0;
            int index = -1;
            int count = 0;

            while (-1 != (index = str.IndexOf("\n", index + 1)))
                count++;

            return (count + 1);
        }
        /// <summary>
        /// Returns the text after the first newline. With no newline, IndexOf gives -1, index
        /// becomes 0 and the whole string comes back. A null argument throws inside the try and
        /// yields an empty string.
        /// </summary>
        string DeleteFirstLine(string str)
        {
            string strReturn = string.Empty;
            try
            {
                int index = str.IndexOf("\n") + 1;
                strReturn = str.Substring(index);
            }
            catch
            {
                strReturn = string.Empty;
            }

            return strReturn;
        }



        private string _logtext = string.Empty;
        /// <summary>
        /// The getter reads without the lock; only the assignment and its notification are
        /// serialized.
        /// </summary>
        public string LogText
        {
            get { return _logtext; }
            set
            {
                lock (_locker)
                {
                    _logtext = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("LogText"));
                }
            }
        }

        private TLogLevel _logLevel = TLogLevel.None;
        public TLogLevel LogLevel
        {
            get { return _logLevel; }
            set
            {
                lock (_locker)
                {
                    _logLevel = value;
                    // Notifies LogLevelAsString, the derived text form, so views bound to it
                    // refresh.
                    OnPropertyChanged(new PropertyChangedEventArgs("LogLevelAsString"));
                }
            }
        }

        public string LogLevelAsString
        {
            get { return _logLevel.ToString(); }
        }

        /// <summary>
        /// Defaults to 1000; TaskLoop reads it before each job as the upper bound on LogText lines.
        /// </summary>
        private int _maxNumberOfLines = 1000;
        public int MaxNumberOfLines
        {
            get { return _maxNumberOfLines; }
            set
            {
                lock (_locker)
                {
                    _maxNumberOfLines = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MaxNumberOfLines"));
                }
            }
        }
        #endregion

        #region methods

        private void TaskLoop()
        {
            foreach (LogJob item in bc.GetConsumingEnumerable())
            {
                // Trimming happens before appending. With MaxNumberOfLines 1000 and 1003 counted
                // lines, three first lines are removed, each through the setter and so each with
                // its own notification. Within the limit the loop runs zero times.
                int number = CountLines(LogText);
                for (int i = 0; i < (number - MaxNumberOfLines); i++)
                    LogText = DeleteFirstLine(LogText);

                switch (item.Ltype)
                {

                    case TLogLevel.Info:
                        {
                            // LogTimeStamp returns an empty string, so the stored line is a single
                            // space followed by the message.
                            string NLine = string.Format("{0} {1}", LogTimeStamp(), item.Message);
                            // No newline is added here, so consecutive messages run together
                            // unless a message ends in a newline. Reading and assigning LogText
                            // are separate calls, and only the assignment takes the lock.
                            LogText += NLine;
                        }
                        break;
                    // Warning, Error and Debug jobs go only to the console and never enter
                    // LogText.
                    case TLogLevel.Warning:
                        Console.WriteLine(string.Format("{1} Warning {0}", item.Message, LogTimeStamp()));
                        break;
                    case TLogLevel.Error:
                        // For jobs from Error(string) ExceptionMessage is null, which
                        // string.Format renders as empty, giving an empty pair of parentheses
                        // after Exception:.
                        Console.WriteLine(string.Format("{2} Error {0} (Exception: {1})", item.Message, item.ExceptionMessage, LogTimeStamp()));
                        break;
                    case TLogLevel.Debug:
                        Console.WriteLine(string.Format("{0} Debug {1}", LogTimeStamp(), item.Message));
                        break;
                }
            }
        }
        private string LogTimeStamp()
        {
            return "";
        }


        #endregion

        #region ILogger

        public void Info(string Message)
        {
            LogJob job = new LogJob(TLogLevel.Info, Message);
            bc.Add(job);
        }

        public void Warning(string Message)
        {
            LogJob job = new LogJob(TLogLevel.Warning, Message);
            bc.Add(job);
        }

        public void Error(string Message)
        {
            LogJob job = new LogJob(TLogLevel.Error, Message);
            bc.Add(job);
        }
        public void Error(string Message, string ExceptionText)
        {
            LogJob job = new LogJob(TLogLevel.Error, Message, ExceptionText);
            bc.Add(job);
        }

        public void Debug(string Message)
        {
            LogJob job = new LogJob(TLogLevel.Debug, Message);
            bc.Add(job);
        }

        /// <summary>
        /// Joins the header with each item followed by a space, then one newline: header Ports:
        /// with items A and B gives Ports:A B and a newline. An empty list appends the NONE marker
        /// instead, and a null list throws at list.Count. The result is queued as one Info job.
        /// </summary>
        public void Info(string header, List<String> list)
        {
            string txt = header;
            if (list.Count > 0)
            {
                foreach (String item in list)
                    txt += string.Format("{0} ", item);
                txt += "\n";
            }
            else
                txt += "  --> NONE. \n";
            Info(txt);
        }

        #endregion
    }

    /// <summary>
    /// Carries one queued message, its level and, for errors, the exception text from the public
    /// methods to TaskLoop.
    /// </summary>
    class LogJob
    {
        internal TLogLevel Ltype { get; set; }
        internal string Message { get; set; }
        internal string ExceptionMessage { get; set; }

        /// <summary>
        /// The parameterless form makes an Info job with empty text and leaves ExceptionMessage
        /// null.
        /// </summary>
        internal LogJob()
        {
            Ltype = TLogLevel.Info;
            Message = "";
        }
        internal LogJob(TLogLevel logLevel, string logMsg)
        {
            Ltype = logLevel;
            Message = logMsg;
        }
        internal LogJob(TLogLevel logLevel, string logMsg, string exceptionMessage)
        {
            Ltype = logLevel;
            Message = logMsg;
            ExceptionMessage = exceptionMessage;
        }
    }
}
