/*
 * Lists the files whose certificates are checked: the UI and service executables, plus the bundled
 * tools and DLLs in the bin folder under the executable directory. Each entry pairs a path with an
 * expected certificate hash and subject name. Every entry except the last shares one hash and
 * subject, and the last has its own pair. Paths are built from DorlaTorProcess values each time
 * the method runs. A new list is returned on each call, so a caller can change it without
 * affecting other callers.
 */
using System.Collections.Generic;

namespace DorlaTor.Core.Security
{
    public class FilesToValidateInitializer
    {
        public static List<FileToValidate> GetFilesToValidate()
        {
            var files = new List<FileToValidate>()
            {
                new FileToValidate(){FileName = DorlaTorProcess.UiExePath, CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ServiceExePath, CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\openvpn.exe", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\openssl.exe", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\libcrypto-1_1.dll", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\liblzo2-2.dll", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\libpkcs11-helper-1.dll", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\libssl-1_1.dll", CertificateHash ="B82676FBC18432204C90A0E1A4D6852BCFEB4BC7", IssuedTo = "Northwind Secure LTD"},
                new FileToValidate(){FileName = DorlaTorProcess.ExeDir + "\\bin\\osqueryi.exe", CertificateHash = "F8CEAEFE7E7C92268E4BC4A56152E202EFB4EFB0", IssuedTo = "Jordan Example"},
            };


            return files;
        }
    }

    /// <summary>
    /// A data holder for one file check. AuthChannel builds one with a null CertificateHash and
    /// only a subject name.
    /// </summary>
    public class FileToValidate
    {
        public string FileName { get; set; }
        public string CertificateHash { get; set; }
        public string IssuedTo { get; set; }
   }
}
