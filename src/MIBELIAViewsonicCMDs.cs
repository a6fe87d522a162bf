using System.Collections.Generic;

namespace mibelia
{
    /// <summary>
    /// Turns a ViewSonic command name ("pow=on", "ct=?", ...) into the projector's binary frame.
    /// </summary>
    public class MIBELIAViewsonicCMDs
    {
        /// <summary>
        /// Function bytes C2 C3 per command name; a third byte is the data byte DD of a write.
        /// Entries with two bytes are queries ("name=?") and are sent as a read frame. Only the
        /// names the configuration's defaults and the Control view use, and whose codes the
        /// ViewSonic tables give, are listed.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _codes = new Dictionary<string, byte[]>
        {
            { "pow=on", new byte[] { 0x11, 0x00, 0x00 } },
            { "pow=off", new byte[] { 0x11, 0x00, 0x01 } },
            { "pow=?", new byte[] { 0x11, 0x00 } },
            { "blank=on", new byte[] { 0x12, 0x09, 0x01 } },
            { "blank=off", new byte[] { 0x12, 0x09, 0x00 } },
            { "blank=?", new byte[] { 0x12, 0x09 } },
            { "3d=off", new byte[] { 0x12, 0x20, 0x00 } },
            { "3d=da", new byte[] { 0x12, 0x20, 0x01 } },
            { "3d=fs", new byte[] { 0x12, 0x20, 0x02 } },
            { "3d=sbs", new byte[] { 0x12, 0x20, 0x05 } },
            { "3d=iv", new byte[] { 0x12, 0x21, 0x01 } },
            { "3d=?", new byte[] { 0x12, 0x20 } },
            { "appmod=bright", new byte[] { 0x12, 0x0B, 0x00 } },
            { "appmod=video", new byte[] { 0x12, 0x0B, 0x01 } },
            { "appmod=user1", new byte[] { 0x12, 0x0B, 0x02 } },
            { "appmod=srgb", new byte[] { 0x12, 0x0B, 0x03 } },
            { "appmod=preset", new byte[] { 0x12, 0x0B, 0x14 } },
            { "appmod=?", new byte[] { 0x12, 0x0B } },
            { "bri=+", new byte[] { 0x12, 0x03, 0x01 } },
            { "bri=-", new byte[] { 0x12, 0x03, 0x00 } },
            { "bri=?", new byte[] { 0x12, 0x03 } },
            { "con=+", new byte[] { 0x12, 0x02, 0x01 } },
            { "con=-", new byte[] { 0x12, 0x02, 0x00 } },
            { "con=?", new byte[] { 0x12, 0x02 } },
            { "sharp=+", new byte[] { 0x12, 0x0E, 0x01 } },
            { "sharp=-", new byte[] { 0x12, 0x0E, 0x00 } },
            { "sharp=?", new byte[] { 0x12, 0x0E } },
            { "saturation=+", new byte[] { 0x12, 0x12, 0x01 } },
            { "saturation=-", new byte[] { 0x12, 0x12, 0x00 } },
            { "saturation=?", new byte[] { 0x12, 0x12 } },
            { "hue=+", new byte[] { 0x12, 0x11, 0x01 } },
            { "hue=-", new byte[] { 0x12, 0x11, 0x00 } },
            { "hue=?", new byte[] { 0x12, 0x11 } },
            { "ct=warm", new byte[] { 0x12, 0x08, 0x00 } },
            { "ct=normal", new byte[] { 0x12, 0x08, 0x01 } },
            { "ct=cool", new byte[] { 0x12, 0x08, 0x03 } },
            { "ct=?", new byte[] { 0x12, 0x08 } },
            { "lampm=?", new byte[] { 0x11, 0x10 } },
            { "sour=hdmi1", new byte[] { 0x13, 0x01, 0x03 } },
            { "QAS=off", new byte[] { 0x13, 0x02, 0x00 } },
            { "rstcurpicsetting", new byte[] { 0x11, 0x2A, 0x00 } },
        };

        /// <summary>
        /// Write frame 06 14 00 04 00 34 C2 C3 DD CK or read frame 07 14 00 05 00 34 00 00 C2 C3 CK,
        /// where CK is the low 8 bits of the sum of every byte after the first. Null for an
        /// unknown name.
        /// </summary>
        public byte[] ToHexCommand(string command)
        {
            byte[] code;
            if (!_codes.TryGetValue(command, out code))
                return null;

            byte[] frame = (code.Length == 3)
                ? new byte[] { 0x06, 0x14, 0x00, 0x04, 0x00, 0x34, code[0], code[1], code[2], 0x00 }
                : new byte[] { 0x07, 0x14, 0x00, 0x05, 0x00, 0x34, 0x00, 0x00, code[0], code[1], 0x00 };

            int sum = 0;
            for (int i = 1; i < frame.Length - 1; i++)
                sum += frame[i];
            frame[frame.Length - 1] = (byte)(sum & 0xFF);

            return frame;
        }
    }
}
