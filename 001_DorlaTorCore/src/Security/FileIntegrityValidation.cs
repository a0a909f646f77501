/*
 * Checks files for a valid Authenticode signature and an expected signing certificate.
 * ValidateFiles takes each entry from FilesToValidateInitializer.GetFilesToValidate and runs two
 * independent checks on it. IsTrusted asks the Windows WinTrust API whether the file's signature
 * verifies, using a wrapper that marshals an action GUID and a WINTRUST_DATA into unmanaged
 * memory. CertificateIsValid extracts the signer certificate and compares its chain, subject name
 * and optional hash with the entry's expectations.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorlaTor.Core.Security
{
    public static class FileIntegrityValidation
    {
        /// <summary>
        /// Native entry point; the string overload below builds its last two pointer arguments, and
        /// a return of zero means the signature verified.
        /// </summary>
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        #region Public methods

        /// <summary>
        /// Runs both checks on every file and never stops at the first failure, so errorMessage
        /// gathers one entry per failed check across all files; an empty file list yields true with
        /// an empty message.
        /// </summary>
        public static bool ValidateFiles(out string errorMessage)
        {
            StringBuilder errorSb = new StringBuilder();
            bool validationResult = true;
            foreach (var fileToValidate in FilesToValidateInitializer.GetFilesToValidate())
            {
                if (! IsTrusted(fileToValidate.FileName))
                {
                    errorSb.AppendLine($"File is not trusted: {fileToValidate.FileName}");
                    validationResult = false;
                }

                if (!CertificateIsValid(fileToValidate, out var certErrorMessage))
                {
                    errorSb.AppendLine($"File's certificate is not valid: {fileToValidate.FileName}\n" +
                                       $"{certErrorMessage}");
                    validationResult = false;
                }
            }

            errorMessage = errorSb.ToString();
            return validationResult;
        }

        /// <summary>
        /// Returns the first comma-separated part of the subject name with "CN=" removed, e.g.
        /// "CN=Example Ltd, O=Example Ltd, C=US" gives "Example Ltd"; a null cert or name gives
        /// null.
        /// </summary>
        static string GetCompanyNameFromCertificate(X509Certificate2 cert)
        {
            return cert?.SubjectName.Name?.Split(',')[0].Replace("CN=", "");
        }

        /// <summary>
        /// Checks run in order (existence, chain verification, subject name, hash) and the first
        /// failure returns false. Any exception, such as the one CreateFromSignedFile throws for an
        /// unsigned file, becomes a generic message.
        /// </summary>
        public static bool CertificateIsValid(FileToValidate file, out string errorMessage)
        {
            if (!File.Exists(file.FileName))
            {
                errorMessage = $"File not found";
                return false;
            }

            try
            {
                X509Certificate signer = X509Certificate.CreateFromSignedFile(file.FileName);
                X509Certificate2 cert = new X509Certificate2(signer.Handle);
                // SHA-1 thumbprint as uppercase hex without separators, so an expected
                // CertificateHash must use that exact form for the comparison below.
                var certHash = cert.GetCertHashString();
                var certificateInfo = $"Certificate Info: {cert?.SubjectName.Name} Hash:{certHash}";

                //  validate certificate
                if (!cert.Verify())
                {
                    errorMessage = $"Certificate verification failed\n{certificateInfo}";
                    return false;
                }

                //  validate certificate issued to
                var issuedTo = GetCompanyNameFromCertificate(cert);
                // String inequality is ordinal and case-sensitive, so the expected IssuedTo must
                // match the extracted name character for character.
                if (issuedTo != file.IssuedTo)
                {
                    errorMessage = $"Name of the issuedTo ({issuedTo}) is different from what we expected ({file.IssuedTo})\n{certificateInfo}";
                    return false;
                }
                
                //  if certificate hash is specified, check if it's match to the certificate extracted.
                if (file.CertificateHash != null && certHash != file.CertificateHash)
                {
                    errorMessage = $"Certificate hash ({certHash}) is different from what we expected ({file.CertificateHash})\n{certificateInfo}";
                    return false;
                }
            }
            catch (Exception)
            {
                errorMessage = $"Exception was thrown during certificate extraction";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Only a zero result counts as trusted; every other code, whatever its cause, returns
        /// false.
        /// </summary>
        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The native call sits inside the using blocks because the GUID and WINTRUST_DATA copies
        /// in HGlobal memory, and the file info, are disposed as soon as the blocks end.
        /// </summary>
        private static uint WinVerifyTrust(string fileName)
        {
            Guid wintrust_action_generic_verify_v2 =
                new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
                AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr =
                   new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
                       AllocMethod.HGlobal))
            {
                WINTRUST_DATA wd = new WINTRUST_DATA(fileInfo);
                IntPtr pGuid = (IntPtr) guidPtr;
                IntPtr pData = (IntPtr) wvtDataPtr;
                Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                Marshal.StructureToPtr(wd, pData, true);
                result = WinVerifyTrust(
                    IntPtr.Zero,
                    pGuid,
                    pData);
            }

            return result;
        }

        #endregion
    }

    internal partial struct WINTRUST_FILE_INFO : IDisposable
    {
        /// <summary>
        /// Set to the marshaled size of this struct, which WinTrust reads to know which layout it
        /// received.
        /// </summary>
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)] public string pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;

        /// <summary>
        /// pgKnownSubject gets its own HGlobal copy of the GUID only for a non-empty subject;
        /// WinVerifyTrust passes Guid.Empty, so it stays zero.
        /// </summary>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            cbStruct = (uint) Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }

    internal sealed partial class UnmanagedPointer : IDisposable
    {
        private IntPtr m_ptr;
        private AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Lets the wrapper be passed as an IntPtr, as done for pGuid and pData; converting a null
        /// wrapper throws NullReferenceException.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }
}
