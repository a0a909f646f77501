/*
 * Builds a machine identifier lazily through one shared instance. The first read of Id runs WMI
 * queries, combines the processor IDs (or a network adapter's MAC address when no processor
 * reports one) with the system volume's serial number, and hashes the joined text with MD5 into an
 * upper-case hex string. Any exception during that work makes the identifier fall back to the
 * machine name. The result is stored in the instance field, so later reads reuse it.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.Misc
{
    /// <summary>
    /// Hardware info
    /// </summary>
    public class Hardware
    {
        private static readonly MD5 Md5 = MD5.Create();
        private string id;

        public static Hardware Current { get { return current; } }

        // Windows ids: http://stackoverflow.com/questions/1776206/programmatically-get-unique-machine-id-serial-number-in-c-sharp-net
        public string Id
        {
            // Computed on first access and stored, so later reads return the stored string without
            // querying WMI again.
            get { return id ?? (id = ComputeHardwareId()); }
        }

        /// <summary>
        /// Calculate the machine ID based on the hardware
        ///  1) processor ID (or MAC address if there is none)
        ///  2) Volume serial number
        /// </summary>
        private static string ComputeHardwareId()
        {
            try
            {
                var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Processor WHERE ProcessorID!=null");
                var collection = searcher.Get();
                string processorId;
                if (collection.Count > 0)
                {
                    // Processor IDs are sorted before being joined with '|', so the text does not
                    // depend on WMI enumeration order; two CPUs reporting "B" and "A" give "A|B".
                    processorId = string.Join("|",
                        collection
                            .OfType<ManagementObject>()
                            .Select(m => new {m, pId = m.GetPropertyValue("processorID").ToString()})
                            .OrderBy(a => a.pId)
                            .Select(a => a.pId)
                            .ToArray());
                }
                else
                {
                    // Uses the first network interface that's not Microsoft built-in+virtual interface,
                    // sorts by mac.
                    {
                        searcher = new ManagementObjectSearcher(
                            "SELECT * FROM Win32_NetworkAdapter WHERE (Manufacturer!='Microsoft' " +
                            "AND NOT PNPDeviceID like 'ROOT\\\\%')");
                        collection = searcher.Get();
                    }
                    // If WMI returns no adapter, the text becomes empty; an adapter whose
                    // MACAddress is null makes ToString throw, which the outer catch turns into
                    // the machine-name fallback.
                    processorId = collection
                            .OfType<ManagementObject>()
                            .Select(mo => mo.GetPropertyValue("MACAddress").ToString())
                            .FirstOrDefault() ?? string.Empty;
                }

                // windows path
                var currentDrive = Path.GetPathRoot(Environment.SystemDirectory);
                // Keeps only the drive letter and colon, so "C:\" becomes "C:", the form used as
                // deviceid in the win32_logicaldisk path.
                currentDrive = currentDrive.Substring(0, 2);
                var diskDrive = new ManagementObject(
                    $"win32_logicaldisk.deviceid=\"{currentDrive}\"");
                diskDrive.Get();
                var volumeSerial = diskDrive["VolumeSerialNumber"].ToString();
                // The hashed input has the form "ids|serial", for example "A|B|1234ABCD".
                processorId = $"{processorId}|{volumeSerial}";

                // Compute md5 (much shorter - so it will be easier to send and use)
                return GetMd5Sum(processorId);
            }
            catch (Exception)
            {
                // The machine name is returned unhashed, so in this case Id is not a 32-character
                // hex string.
                return Environment.MachineName;
            }
        }

        private static string GetMd5Sum(string str)
        {
            // The input is ASCII-encoded, and each of the 16 hash bytes becomes two upper-case hex
            // digits, giving a 32-character string.
            var bytes = Md5.ComputeHash(Encoding.ASCII.GetBytes(str));
            var sb = string.Empty;
            foreach (var b in bytes)
            {
                sb += b.ToString("X2");
            }
            return sb;
        }

        #region current
        /// <summary>
        /// Created during type initialization; the private constructor keeps Current the only
        /// instance.
        /// </summary>
        private static readonly Hardware current = new Hardware();

        private Hardware()
        {
        }
        #endregion
    }
}
