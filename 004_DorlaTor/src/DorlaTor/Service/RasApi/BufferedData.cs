/*
 * Sequential-layout classes holding a native memory address and a buffer size, with a derived
 * variant that adds an item count.
 */
using System.Runtime.InteropServices;

namespace DorlaTor.Service.RasApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal class BufferedData
	{
		public System.IntPtr MemoryAddr { get; set; }
		public System.IntPtr BufferSize { get; set; }
	}

	[StructLayout(LayoutKind.Sequential)]
	internal class BufferedItemsData : BufferedData
	{
		public System.IntPtr Count { get; set; }
	}

}
