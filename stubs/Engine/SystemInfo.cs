// Stand-in for UnityEngine.SystemInfo and UnityEngine.Rendering.GraphicsDeviceType: what this machine has, with no graphics device.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public partial class SystemInfo
    {
        static string CpuInfo(string key)
        {
            // Without a readable /proc/cpuinfo this gives null, so processorType falls back to the
            // architecture name; Unity names the processor.
            try { return File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith(key)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault(); }
            catch { return null; }
        }
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static bool graphicsUVStartsAtTop => false;
        public static bool supportsInstancing => false;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => CpuInfo("model name") ?? RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorFrequency
        {
            get
            {
                if (int.TryParse((CpuInfo("cpu MHz") ?? "").Split('.')[0], out var mhz)) return mhz;
                try { return int.Parse(File.ReadAllText("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq").Trim()) / 1000; }
                catch (Exception) { return 0; }
            }
        }
        /// <summary>
        /// The GC's available memory in MB, which a container or heap limit can lower; Unity
        /// reports system RAM.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }
}
