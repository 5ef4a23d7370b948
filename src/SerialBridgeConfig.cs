/*
 * Holds every setting for one bridge session and is serialized as a profile by ProfileStore. The
 * line settings apply to both ports, and the I/O and capture settings are read by the bridge and
 * its pumps.
 */
using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SerialBridgeSniffer
{
    public sealed class SerialBridgeConfig
    {
        public string PortA { get; set; } = "";
        public string PortB { get; set; } = "";

        public int Baud { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Parity Parity { get; set; } = Parity.None;
        public Handshake Handshake { get; set; } = Handshake.None;

        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }

        /// <summary>
        /// Values are in milliseconds and are passed directly to each SerialPort's ReadTimeout and
        /// WriteTimeout.
        /// </summary>
        public int ReadTimeoutMs { get; set; } = 500;
        public int WriteTimeoutMs { get; set; } = 500;
        /// <summary>
        /// Sizes the pump's own copy buffer, not the port driver's buffer. A value of zero or below
        /// becomes 4096.
        /// </summary>
        public int ReadBufferSize { get; set; } = 4096;
        public bool FlushEachWrite { get; set; }

        public bool LogToFile { get; set; } = true;
        public string LogPath { get; set; } = "serial-bridge.log";

        /// <summary>
        /// When true, raw bytes are appended to AtoB.bin and BtoA.bin in CaptureFolder, or in the
        /// app folder if CaptureFolder is blank.
        /// </summary>
        public bool CaptureRaw { get; set; } = false;
        public string CaptureFolder { get; set; } = "";
    }
}
