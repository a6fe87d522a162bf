/*
 * Defines a logging contract with a method per severity, plus change-notifying properties for the
 * accumulated text, its line limit and the current level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.LogBase
{
    public interface ILogger : INotifyPropertyChanged
    {
        int MaxNumberOfLines { get; set; }
        string LogText { get; set; }
        TLogLevel LogLevel { get; set; }
        string LogLevelAsString { get; }

        void Info(string Message);
        void Info(string header, List<String> list);
        void Warning(string Message);
        void Error(string Message);
        void Error(string Message, string ExceptionText);
        void Debug(string Message);
    }

    /// <summary>
    /// The order runs None, Info, Warning, Error, Debug, with underlying values 0 to 4, so None is
    /// the default of a new field.
    /// </summary>
    public enum TLogLevel
    {
        None,
        Info,
        Warning,
        Error,
        Debug,
    }
}
