/*
 * Runs the wg executable to make a key pair when the service is constructed and sends the public
 * half in the open request. Only after a non-null connection state arrives are the pending keys
 * copied into the exposed key properties. Close requests carry just the service id. If either wg
 * call fails, key generation throws, so construction fails too.
 */
using System;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Sdp.Services
{
    public class WireguardService : AService
    {
        /// <summary>
        /// These are the pending keys; they become the public ClientPublicKey and ClientPrivateKey
        /// only in OnOpened.
        /// </summary>
        private string NewClientPublicKey;
        private string NewClientPrivateKey;

        public string ClientPublicKey { get; private set; }

        public string ClientPrivateKey { get; private set; }

        public WireguardService(SdpChannel channel, string networkId) : base(channel, networkId)
        {
            GenerateNewKeys();
        }

        protected override ConnectionRequest CreateOpenRequest()
        {
            return new WireGuardConnectionRequest()
            {
                MessageCode = SdpCode.Cmd_WireGuardConnection_Open,
                NetworkId = NetworkId,
                ClientPublicKey = NewClientPublicKey,
            };
        }

        protected override ConnectionClose CreateCloseRequest(string serviceId)
        {
            return new ConnectionClose()
            {
                MessageCode = SdpCode.Cmd_WireGuardConnection_Close,
                ServiceId = serviceId,
            };
        }

        private void GenerateNewKeys()
        {
            // A non-zero exit code is treated as a failure, the same as a failed launch.
            if (!ProcessExtensions.TryExecute(WireGuardConfig.WgExePath, new[] {"genkey"}, out var privateResult, silent: true, hideExitCodeError: true) || privateResult.ExitCode != 0)
            {
                throw new Exception("Can not generate Wireguard private key");
            }
            
            // TrimEnd drops trailing whitespace such as the newline, so the key is passed on
            // exactly.
            NewClientPrivateKey = privateResult.Output.TrimEnd();

            // The trimmed private key is handed to wg pubkey, which derives the matching public
            // key from it.
            if (!ProcessExtensions.TryExecute(WireGuardConfig.WgExePath, new[] {"pubkey"}, out var publicResult, NewClientPrivateKey, silent: true, hideExitCodeError: true) || publicResult.ExitCode != 0)
            {
                throw new Exception("Can not generate Wireguard public key");
            }

            NewClientPublicKey = publicResult.Output.TrimEnd();
        }

        protected override void OnOpened(ServiceConnectionState state)
        {
            // A null state keeps the previous pair, which is null until an open succeeds.
            if (state != null)
            {
                ClientPrivateKey = NewClientPrivateKey;
                ClientPublicKey = NewClientPublicKey;
            }

            base.OnOpened(state);
        }
    }
}
