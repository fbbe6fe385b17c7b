using System;

namespace Impostor
{
    public class Transmitter
    {
        public byte[] IpAddress { get; set; }
        // Most significant byte first
        public byte[] ProductId { get; set; }
        // Set when RBOT is sent, cleared by Transport when the unit is heard again
        public long TimeAtLastReboot { get; set; }

        public override string ToString()
        {
            return "Transmitter (" + Utilities.ArrayToSeparatedString(IpAddress, '.') + ")";
        }
    }
}
