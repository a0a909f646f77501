/*
 * Forwards each IProcessVerifier call unchanged to the matching Microsoft-signed check on
 * ProcessVerifier.Default, adding no logic of its own.
 */
using Microsoft.Win32.SafeHandles;
using NLog;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Production verifier binding a process image to the Microsoft executable-signing policy via
    /// <see cref="ProcessVerifier.Default"/>.
    /// </summary>
    public sealed class MicrosoftSignedProcessVerifier : IProcessVerifier
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public VerificationResult VerifyProcess(int processId)
        {
            return ProcessVerifier.Default.VerifyMicrosoftSignedProcess(processId);
        }

        public VerificationResult VerifyFile(string filePath)
        {
            return ProcessVerifier.Default.VerifyMicrosoftSignedFile(filePath);
        }

        /// <summary>
        /// This overload checks a file the caller already holds open through the handle, and passes
        /// displayPath along with it to the same shared verifier.
        /// </summary>
        public VerificationResult VerifyFile(SafeFileHandle pinHandle, string displayPath)
        {
            return ProcessVerifier.Default.VerifyMicrosoftSignedFile(pinHandle, displayPath);
        }
    }
}
