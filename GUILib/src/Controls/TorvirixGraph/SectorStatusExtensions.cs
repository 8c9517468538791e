/*
 * Maps sector statuses to display text and classifies a per-block operation time in milliseconds
 * into a status.
 */
using System;
using Common;

namespace GUILib.Controls.TorvirixGraph
{
    internal static class SectorStatusExtensions
    {
        /// <summary>
        /// Returns the text Str.Get gives for one key per status; any other enum value throws
        /// NotImplementedException.
        /// </summary>
        internal static string ToString(this SectorStatus status)
        {
            return status switch
            {
                SectorStatus.Good => Str.Get("SectorStatus_Good"),
                SectorStatus.WithDelay => Str.Get("SectorStatus_WithDelay"),
                SectorStatus.Unstable => Str.Get("SectorStatus_Unstable"),
                SectorStatus.Unreadable => Str.Get("SectorStatus_Unreadable"),
                _ => throw new NotImplementedException(status.ToString())
            };
        }

        /// <summary>
        /// The ranges are: negative is Unreadable, above 0 up to 10 is Good, above 10 and below 100
        /// is WithDelay, and everything else, including 0 and 100, is Unstable; e.g. 10.5 and 99.9
        /// both give WithDelay.
        /// </summary>
        internal static SectorStatus ToStatus(this SectorStatus status, double value)
        {
            if (value > 0 && value <= 10)
            {
                return SectorStatus.Good;
            }
            if (value < 0)
            {
                return SectorStatus.Unreadable;
            }
            if (value > 10 && value < 100)
            {
                return SectorStatus.WithDelay;
            }
            return SectorStatus.Unstable;
        }
    }
}
