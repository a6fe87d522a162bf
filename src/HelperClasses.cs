/*
 * Declares shared delegate signatures: a sender-and-args handler, a provider returning a list of
 * string pairs, and a handler taking one command string. Also declares a four-value balloon-tip
 * icon enum.
 */
using mibelia.LogBase;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace mibelia
{
    public delegate void SerManagerChangedEventHandler(object sender, EventArgs e);

    public delegate List<Tuple<string, string>> getAnswersDelegate();
    public delegate void processCommandDelegate(string command);

    public enum BalloonTipIcon
    {
        None,
        Info,
        Warning,
        Error,
    }
}
