/*
 * Routes MagicOnion client log calls into NLog and softens the RPC errors that come from
 * cancellation or a lost server.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Grpc.Core;
using MagicOnion.Client;
using NLog;
using NLog.Config;

namespace DorlaTor.Core.Ipc.Client
{
    public class MagicOnionClientLogger : IMagicOnionClientLogger
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process-wide and one-way: once DowngradeErrorToInfo has run, every instance logs its
        /// remaining errors at Info.
        /// </summary>
        private static bool InfoInsteadOfError = false;

        public static void DowngradeErrorToInfo()
        {
            InfoInsteadOfError = true;
        }

        public void Error(Exception ex, string message)
        {
            // A Cancelled status logs the exception at Info, and an Unavailable status logs only a
            // fixed message, dropping both the exception and the message text.
            if (ex is RpcException rpcEx && (rpcEx.Status.StatusCode == StatusCode.Cancelled))
            {
                // it's intentionally cancelled
                Logger.Info(ex);
            }
            else if (ex is RpcException rpcEx2 && (rpcEx2.Status.StatusCode == StatusCode.Unavailable))
            {
                // the server has been disconnected, we can ignore it
                Logger.Info("Hub disconnected");
            }
            else
            {
                Logger.Log(InfoInsteadOfError ? LogLevel.Info : LogLevel.Error, ex, message);
            }
        }

        public void Information(string message)
        {
            Logger.Info(message);
        }

        public void Debug(string message)
        {
            Logger.Debug(message);
        }

        public void Trace(string message)
        {
            Logger.Trace(message);
        }
    }
}
