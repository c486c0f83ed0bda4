using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// The hardware this game runs on, as names and counts.
    /// </summary>
    public struct PcDescription
    {
        public string graphicsName, graphicsVendor;
        public int graphicsMemoryMB, systemMemoryMB;
        public int processorCount, processorMHz;
        public string processorName;

        public static PcDescription ThisPc()
        {
            return new PcDescription
            {
                graphicsName = SystemInfo.graphicsDeviceName,
                graphicsVendor = SystemInfo.graphicsDeviceVendor,
                graphicsMemoryMB = SystemInfo.graphicsMemorySize,
                systemMemoryMB = SystemInfo.systemMemorySize,
                processorCount = SystemInfo.processorCount,
                processorMHz = SystemInfo.processorFrequency,
                processorName = SystemInfo.processorType
            };
        }

        /// <summary>Uppercased, trademark words dropped, spacing collapsed — every list that
        /// names a card or a chip works from this.</summary>
        public string CleanName
        {
            get
            {
                // The marks become spaces before spacing is collapsed, so "GEFORCE(R) RTX" ends up
                // with single spaces.
                return Regex.Replace((graphicsName ?? "").ToUpperInvariant().Replace("(TM)", " ").Replace("(R)", " "),
                    @"\s+", " ").Trim();
            }
        }

        /// <summary>Integrated graphics shares the machine's memory, so its two budgets answer
        /// the same question and the pair would count one thing twice.</summary>
        public bool IsIntegrated
        {
            get
            {
                string n = CleanName;
                string vendor = (graphicsVendor ?? "").ToUpperInvariant();
                // Software and basic display adapters count as integrated.
                if (n.Contains("BASIC") || n.Contains("WARP") || n.Contains("SOFTWARE")) return true;
                // An Intel name or vendor counts as integrated unless the name contains ARC.
                if (n.Contains("INTEL") || vendor.Contains("INTEL")) return !n.Contains("ARC");
                if (n.Contains("AMD") || n.Contains("RADEON") || vendor.Contains("ATI") || vendor.Contains("AMD"))
                {
                    // Dedicated Radeon families are checked first because their names also contain
                    // "RADEON".
                    if (n.Contains("RX ") || n.Contains("PRO W") || n.Contains("R9 ") ||
                        n.Contains("R7 ") || n.Contains("FURY")) return false;
                    // An AMD name that matches neither list counts as dedicated; "RADEON 780M"
                    // matches the pattern.
                    return n.Contains("RADEON GRAPHICS") || n.Contains("VEGA") || n.Contains("M GRAPHICS") ||
                           Regex.IsMatch(n, @"RADEON\s+\d{3}M\b");
                }
                // Any other vendor counts as dedicated.
                return false;
            }
        }
    }
}
