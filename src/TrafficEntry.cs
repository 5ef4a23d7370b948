/*
 * An immutable record of one traffic chunk for display. Its hex and ASCII text and its delta are
 * supplied ready-made by the caller; nothing is computed here.
 */
using System;

namespace SerialBridgeSniffer
{
    public sealed class TrafficEntry
    {
        public DateTimeOffset Time { get; }
        public string Direction { get; }
        public int Length { get; }
        public string Hex { get; }
        public string Ascii { get; }
        public double DeltaMs { get; }

        /// <summary>
        /// Formatted the same way as the bridge's log-line timestamps, so the two can be matched up
        /// line by line.
        /// </summary>
        public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");

        public TrafficEntry(DateTimeOffset timestamp, string direction, int length, string hex, string ascii, double deltaMs)
        {
            Time = timestamp;
            Direction = direction;
            Length = length;
            Hex = hex;
            Ascii = ascii;
            DeltaMs = deltaMs;
        }
    }
}
