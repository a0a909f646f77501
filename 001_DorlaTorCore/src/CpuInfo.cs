/*
 * Builds a one-line text summary of the processor from the Win32 GetSystemInfo call: architecture
 * name, processor count and processor type. GetCpuInfo copies three fields out of SYSTEM_INFO, and
 * GetProcessorArchitectureDescription maps the architecture code to a label.
 */
using System;
using System.Runtime.InteropServices;

public static class CpuInfo
{
    [DllImport("kernel32.dll")]
    static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

    private enum ProcessorArchitecture : int
    {
        PROCESSOR_ARCHITECTURE_INTEL = 0,
        PROCESSOR_ARCHITECTURE_MIPS = 1,
        PROCESSOR_ARCHITECTURE_ALPHA = 2,
        PROCESSOR_ARCHITECTURE_PPC = 3,
        PROCESSOR_ARCHITECTURE_SHX = 4,
        PROCESSOR_ARCHITECTURE_ARM = 5,
        PROCESSOR_ARCHITECTURE_IA64 = 6,
        PROCESSOR_ARCHITECTURE_ALPHA64 = 7,
        PROCESSOR_ARCHITECTURE_MSIL = 8,
        PROCESSOR_ARCHITECTURE_AMD64 = 9,
        PROCESSOR_ARCHITECTURE_ARM64 = 12,
    }

    /// <summary>
    /// The sequential layout with IntPtr fields follows the native struct in both 32-bit and 64-bit
    /// processes, because later field offsets shift with pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_INFO
    {
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public IntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }

    /// <summary>
    /// Holds only the three SYSTEM_INFO fields that the summary reports.
    /// </summary>
    private struct CpuInfoType
    {
        public ushort Architecture { get; set; }
        public uint NumberOfProcessors { get; set; }
        public uint ProcessorType { get; set; }
    }

    private static CpuInfoType GetCpuInfo()
    {
        var cpuInfo = new CpuInfoType();
        SYSTEM_INFO sysInfo;
        // GetSystemInfo returns nothing and has no failure code, so the struct is used as filled.
        GetSystemInfo(out sysInfo);
        cpuInfo.Architecture = sysInfo.wProcessorArchitecture;
        cpuInfo.NumberOfProcessors = sysInfo.dwNumberOfProcessors;
        cpuInfo.ProcessorType = sysInfo.dwProcessorType;
        return cpuInfo;
    }

    /// <summary>
    /// Any code not listed in the enum falls to "Unknown". Casting the raw ushort to the enum never
    /// throws, so unlisted values reach this default.
    /// </summary>
    static string GetProcessorArchitectureDescription(ProcessorArchitecture architecture)
    {
        return architecture switch
        {
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL => "INTEL",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MIPS => "MIPS",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ALPHA => "ALPHA",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_PPC => "PPC",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_SHX => "SHX",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ARM => "ARM",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_IA64 => "IA64",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ALPHA64 => "ALPHA64",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MSIL => "MSIL",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64 => "AMD64",
            ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ARM64 => "ARM64",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Example: architecture code 9 with eight processors gives "CPU Information: Architecture:
    /// AMD64, Number of Processors: 8, Processor Type: " followed by the raw processor-type number.
    /// </summary>
    public static string GetInfoDescription()
    {
        var cpuInfo = GetCpuInfo();
        var info =
            $"CPU Information: Architecture: {GetProcessorArchitectureDescription((ProcessorArchitecture)cpuInfo.Architecture)}, Number of Processors: {cpuInfo.NumberOfProcessors}, Processor Type: {cpuInfo.ProcessorType}";
        return info;
    }
}
