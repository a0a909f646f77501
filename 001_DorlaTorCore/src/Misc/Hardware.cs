using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using System.Text;

namespace DorlaTor.Core.Misc
{
  /// <summary>
  /// Process-wide singleton that caches a hardware fingerprint, computed lazily on first read of Id
  /// or LegacyId.
  /// </summary>
  public class Hardware
  {
    private string id;
    private string legacyId;
    private Hardware()
    {
    }

    public static Hardware Current { get; } = new Hardware();

    /// <summary>
    /// Lazy and unsynchronized: two threads may both compute, but each computation yields the same
    /// value on a given machine.
    /// </summary>
    public string Id => id ?? (id = ComputeHardwareId());

    public string LegacyId => legacyId ?? (legacyId = ComputeHardwareId(true));

    /// <summary>
    /// Any WMI or disk lookup failure falls back to the machine name, so the result is never null
    /// but may be an unhashed string.
    /// </summary>
    private static string ComputeHardwareId(bool legacy = false)
    {
      try
      {
        var mbs = new ManagementObjectSearcher("SELECT * FROM Win32_Processor WHERE ProcessorID!=null");
        var moc = mbs.Get();

        string macAddress;
        if (moc.Count > 0)
        {
          // Sorting processor IDs keeps the joined string stable across enumeration orders; e.g.
          // two CPUs "B" and "A" always give "A|B".
          macAddress = string.Join("|",
              moc.OfType<ManagementObject>()
                  .Select(m => new { m, pId = m.GetPropertyValue("processorID").ToString() })
                  .OrderBy(a => a.pId)
                  .Select(a => a.pId).ToArray());
        }
        else
        {
          // Only consulted when no processor reports an ID; takes the first matching adapter's
          // MAC, or empty if none match.
          mbs = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE (Manufacturer!='Microsoft' AND NOT PNPDeviceID like 'ROOT\\\\%')");
          moc = mbs.Get();

          macAddress = moc.OfType<ManagementObject>()
                                               .Select(mo => mo.GetPropertyValue("MACAddress").ToString())
                                               .FirstOrDefault() ?? string.Empty;
        }

        // First two characters of the system root, e.g. "C:\" becomes "C:", the form
        // win32_logicaldisk expects as deviceid.
        var letter = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 2);
        var disk = new ManagementObject(string.Format("win32_logicaldisk.deviceid=\"{0}\"", letter));
        disk.Get();
        var serial = disk["VolumeSerialNumber"].ToString();

        macAddress += $"|{serial}"; // Add VolumeSerialNumber to the hardware id for better uniqueness

        // Legacy and current IDs differ only in hash: MD5 gives 32 hex characters, SHA-1 gives 40.
        return legacy ? GetMd5Sum(macAddress) : GetSha1Sum(macAddress);
      }
      catch (Exception)
      {
        return Environment.MachineName;
      }
    }

    /// <summary>
    /// Shared across calls; Id is cached once per process, so this hashes at most once in normal
    /// use.
    /// </summary>
    private static readonly SHA1 Sha1 = SHA1.Create();
    private static string GetMd5Sum(string str)
    {
      using (var md5 = MD5.Create())
      {
        var data = md5.ComputeHash(Encoding.ASCII.GetBytes(str));
        var sBuilder = string.Empty;
        foreach (var t in data)
        {
          // Uppercase two-digit hex per byte, so output length is twice the hash length.
          sBuilder += t.ToString("X2");
        }
        return sBuilder;
      }
    }

    private static string GetSha1Sum(string str)
    {
      var data = Sha1.ComputeHash(Encoding.ASCII.GetBytes(str));
      var sBuilder = string.Empty;
      foreach (var t in data)
        sBuilder += t.ToString("X2");

      return sBuilder;
    }
  }
}
