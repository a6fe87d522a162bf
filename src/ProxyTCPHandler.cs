using mibelia.LogBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mibelia
{
    /// <summary>
    /// Proxy handler of MIBELIAToSeemile and MIBELIAToViewsonic. A one-byte code, or text
    /// containing "!", is processed (other text waits for the reads that complete it); the client
    /// gets the number of answers, "port:answer " per answer, then LF CR, as MIBELIAToSanyo's
    /// handler writes them.
    /// </summary>
    internal class ProxyTCPHandler : TcpConnectionHandler
    {
        // Text of this client that is not processed yet
        private string _receivedStr = string.Empty;

        /// <summary>
        /// Replaces a one-byte code of the proxy clients by the configured command list it stands
        /// for, joined by spaces (MIBELIAToSanyo's code table); other text is returned unchanged.
        /// </summary>
        public static string OneByteCommand(MIBELIAConfiguration c, string command)
        {
            if (command.Length != 1)
                return command;

            Dictionary<char, List<string>> codes = new Dictionary<char, List<string>>
            {
                { (char)0, c.CmdsPOWERON }, { (char)1, c.CmdsPOWEROFF }, { (char)4, c.CmdsHDMI },
                { (char)12, c.CmdsBLANK }, { (char)13, c.CmdsUNBLANK }, { (char)14, c.CmdsPOWEROFF },
                { (char)18, c.CmdsIMAGEREAL }, { (char)60, c.CmdsSTATUSREAD }, { (char)160, c.CmdsLAMPMODENORMAL },
                { (char)170, c.Cmds3DON }, { (char)171, c.Cmds3DNVIDIA }, { (char)172, c.Cmds3DOFF },
                { (char)200, c.CmdsMONODYNAMIC }, { (char)201, c.CmdsSTEREOREAL },
                { (char)202, c.CmdsSTEREODYNAMIC }, { (char)203, c.CmdsMONOREAL },
            };
            List<string> commandList;
            return codes.TryGetValue(command[0], out commandList) ? string.Join(" ", commandList) : command;
        }

        public override object Clone()
        {
            return new ProxyTCPHandler();
        }

        public override void OnAcceptConnection(TCPConnectionState conn)
        {
        }

        public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger logger)
        {
            byte[] buffer = new byte[1024];
            while (conn.AvailableData > 0)
            {
                int nbytes = conn.Read(buffer, 0, buffer.Length);
                if (nbytes > 0)
                {
                    // Latin-1 keeps every one-byte code 0..255 as the same char
                    _receivedStr += Encoding.GetEncoding("ISO-8859-1").GetString(buffer, 0, nbytes);
                    if (_receivedStr.Length != 1 && _receivedStr.IndexOf("!") < 0)
                        continue;
                    string received = _receivedStr;
                    _receivedStr = string.Empty;

                    processFunc(received);
                    List<Tuple<string, string>> answers = getAnswersFunc();
                    if (answers.Count == 0)
                        continue;

                    string items = string.Concat(answers.Select(a => $"{a.Item1}:{a.Item2} "));
                    logger.Info($"sending {answers.Count} answers: {items}\n");
                    try
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(answers.Count + items + "\n\r");
                        conn.Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {e.Message}\n");
                    }
                }
                else
                    conn.EndConnection();
            }
        }

        public override void OnDropConnection(TCPConnectionState conn)
        {
        }
    }
}
