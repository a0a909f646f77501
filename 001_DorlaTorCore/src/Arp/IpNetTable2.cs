/*
 * Copies the native neighbor table returned by GetIpNetTable2 into managed rows, then answers
 * lookups by IP address and prefers entries with a non-zero hardware address.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Arp;

public class IpNetTable2
{
    private readonly List<IpNetRow2> _items = [];

    public IpNetTable2()
    {
    }

    /// <summary>
    /// Constructs <see cref="IpNetTable2"/> using the raw native memory returned by API call.
    /// </summary>
    public IpNetTable2(nint unmanagedRawData)
    {
        // Only the header is marshalled here, to read NumEntries.
        var rawData = Marshal.PtrToStructure<MIB_IPNET_TABLE2>(unmanagedRawData);

        _items.Clear();

        if (rawData.NumEntries > 0)
        {
            int rowSize = Marshal.SizeOf<MIB_IPNET_ROW2>();
            var offset = Marshal.OffsetOf<MIB_IPNET_TABLE2>("Table");
            // Rows follow the Table field back to back, so row i starts i * rowSize bytes past
            // firstRowPtr.
            var firstRowPtr = IntPtr.Add(unmanagedRawData, offset.ToInt32());

            for (uint i = 0; i < rawData.NumEntries; ++i)
            {
                var row = new IpNetRow2(IntPtr.Add(firstRowPtr, (int)(i * rowSize)));
                Console.WriteLine("address: " + row.Address.ToString());
                _items.Add(row);
            }
        }
    }

    public int Count => _items.Count;
    public IpNetRow2 this[int index] => _items[index];

    public IpNetRow2? GetRowByIp(IPAddress address, bool nonZeroPhysicalAddress = true)
    {
        // Every row with a matching address passes the filter, unless the flag is set and the row
        // has no non-zero hardware address.
        var rows = _items.FindAll((row) =>
        {
            if (row != null && row.Address != null && row.Address.Equals(address))
            {
                if (nonZeroPhysicalAddress && row.PhysAddr != null)
                {
                    foreach (byte b in row.PhysAddr)
                    {
                        if (b != (byte)0)
                        {
                            return true;
                        }
                    }
                }
                return !nonZeroPhysicalAddress;
            }
            return false;
        });

        // The first match with any non-zero byte wins, else the first match, else null. With the
        // default flag every match already qualifies, so the fallback only matters when the flag
        // is false.
        return rows.FirstOrDefault((row) => row.PhysAddr.Any((b) => b != 0)) ?? rows.FirstOrDefault();
    }
}
