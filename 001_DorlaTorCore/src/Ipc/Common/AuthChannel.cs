/*
 * Passes a gRPC auth token from a running instance to a newly started process over a local named
 * pipe. ListenForAuthRequestsLoop is the server. For each connection it gets the client's process
 * id, checks the certificate of that process's main module, and writes the token or an empty line.
 * GetAuthToken is the client. It connects within one second and stores the first line it reads in
 * DorlaTorProcess.GrpcAuthToken. The server must already hold the token in that property.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;
using DorlaTor.Core.Security;

namespace DorlaTor.Core.Ipc.Common
{
    public static class AuthChannel
    {
        /// <summary>
        /// Both ends build the name from ProductName, so client and server agree without any other
        /// setup.
        /// </summary>
        private static string PipeName => $"{DorlaTorProcess.ProductName}_auth_pipe";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int connectTimeoutMs = 1000;

        public static void GetAuthToken()
        {
            using var namedPipe = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.In);
            // If no server accepts within 1000 ms, Connect throws a TimeoutException. The caller
            // must handle it.
            namedPipe.Connect(connectTimeoutMs);

            using var reader = new StreamReader(namedPipe);

            // A refused client reads an empty line and gets an empty token. If the pipe closes
            // before any line arrives, ReadLine returns null.
            DorlaTorProcess.GrpcAuthToken = reader.ReadLine();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out Int32 ClientProcessId);

        public static void ListenForAuthRequestsLoop()
        {
            Logger.Trace($"Started listening for new app instances.");

            while (true)
            {
                try
                {
                    // Built-in Users get read/write, so processes that are not elevated can open
                    // the pipe.
                    var pipeSecurity = new PipeSecurity();
                    var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    pipeSecurity.AddAccessRule(new PipeAccessRule(usersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                    // Only one server instance is allowed, and it is disposed at the end of each
                    // loop pass, so clients are served one at a time and a new instance is made
                    // for the next client.
                    using var pipeServer = NamedPipeServerStreamConstructors.New(
                        PipeName,
                        PipeDirection.Out, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None,
                        0,
                        0,
                        pipeSecurity);
                    pipeServer.WaitForConnection();

                    // The writer is declared after the pipe, so it is disposed first and flushes
                    // the line. leaveOpen keeps it from closing the pipe that the outer using
                    // disposes.
                    using var writer = new StreamWriter(pipeServer, leaveOpen: true);

                    if (clientAuthorized(pipeServer))
                    {
                        writer.WriteLine(DorlaTorProcess.GrpcAuthToken);
                    }
                    else
                    {
                        writer.WriteLine();
                    }
                }
                catch (InvalidOperationException)
                {
                    Logger.Trace($"Stopped listening for new app instances.");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error while handling another app instance launch. Will keep listening.");
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        private static Int32 getNamedPipeClientProcessId(NamedPipeServerStream pipeServer)
        {
            // The raw handle stays valid because pipeServer is still alive for the whole call.
            if (GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out var pid))
            {
                return pid;
            }

            Logger.Error($"Error getting pid for auth request: {Marshal.GetLastWin32Error()}");
            // Zero is the failure value; clientAuthorized treats it as not authorized.
            return 0;
        }

        private static bool clientAuthorized(NamedPipeServerStream pipeServer)
        {
            var procId = getNamedPipeClientProcessId(pipeServer);
            if (procId == 0)
            {
                return false;
            }

            // If the client has already exited, GetProcessById throws. The loop's general catch
            // then logs it, and nothing is written to that client.
            var clientProcess = Process.GetProcessById(procId);
            // Unlike the entries in FilesToValidateInitializer, no certificate hash is given here;
            // only the file and subject name are passed to the check.
            var file = new Security.FileToValidate()
            {
                FileName = clientProcess.MainModule.FileName,
                CertificateHash = null,
                IssuedTo = "Northwind Secure LTD"
            };

            if (!DorlaTor.Core.Security.FileIntegrityValidation.CertificateIsValid(file, out string error))
            {
                Logger.Warn($"Process '{file.FileName}' has no valid signature, authorization failed");
                return false;
            }

            return true;
        }
    }
}
