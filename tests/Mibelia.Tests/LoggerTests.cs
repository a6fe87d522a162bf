/*
 * Checks where Logger sends each level. Info text is appended to LogText with one leading space.
 * Error and Debug are written to the console with their level name, and Error adds the exception
 * text in parentheses.
 */
using System;
using System.IO;
using mibelia.LogBase;
using Xunit;

namespace Mibelia.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InfoReachesLogTextErrorAndDebugGoToTheConsole()
        {
            Logger logger = new Logger();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is redirected so that the logger's writes can be read, then restored
            // in finally.
            Console.SetOut(output);
            try
            {
                logger.Info("port open\n");
                logger.Error("port failed", "access denied");
                logger.Debug("probe sent");

                // the jobs are handled in order: once the last is on the console, all are done
                Assert.True(TestFiles.Until(() => output.ToString().Contains("Debug probe sent")));
                Assert.Contains("Error port failed (Exception: access denied)", output.ToString());
                // LogText holds only the Info message, so Error and Debug never reach it.
                Assert.Equal(" port open\n", logger.LogText);
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
