/*
 * Checks that ToHexCommand turns a "name=value" string into an exact byte frame, and returns null
 * for an unrecognized name.
 */
using mibelia;
using Xunit;

namespace Mibelia.Tests
{
    public class ViewsonicCMDsTests
    {
        [Fact]
        public void FramesWithChecksumAndNullForUnknownName()
        {
            MIBELIAViewsonicCMDs cmds = new MIBELIAViewsonicCMDs();

            Assert.Equal(new byte[] { 0x06, 0x14, 0x00, 0x04, 0x00, 0x34, 0x11, 0x00, 0x00, 0x5D }, cmds.ToHexCommand("pow=on"));
            Assert.Equal(new byte[] { 0x07, 0x14, 0x00, 0x05, 0x00, 0x34, 0x00, 0x00, 0x12, 0x0E, 0x6D }, cmds.ToHexCommand("sharp=?"));
            // Expects null rather than a thrown exception when the command name is unknown.
            Assert.Null(cmds.ToHexCommand("gamma=2.2"));
        }
    }
}
