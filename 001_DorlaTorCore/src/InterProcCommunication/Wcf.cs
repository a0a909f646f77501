/*
 * Calls services over local named pipes with WCF. The channel creators build an unsecured
 * NetNamedPipeBinding with maximal message sizes and no receive timeout, let the caller adjust it,
 * and aim at an address built from the entry assembly's name and the contract's name, so the
 * address depends on which executable makes the call. InvokeWcfThenClose runs one action and then
 * closes the channel, aborting it on failure, while InvokeWcf runs an action on a channel that
 * stays open. Both swallow exceptions and log them only when LogExceptions is set.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.Reflection;

namespace DorlaTor.Core.InterProcCommunication
{
    public static class Wcf
    {
        /// <summary>
        /// This is off by default, so failed calls vanish silently unless it is enabled.
        /// </summary>
        public static bool LogExceptions { get; set; } = false;

        /// <summary>
        /// Each of these convenience overloads builds a fresh binding, factory and channel, runs
        /// exactly one action on it, and then closes the channel.
        /// </summary>
        public static TResult InvokeWcfDuplexThenClose<TChannel, TResult>(object callbacksObject, Func<TChannel, TResult> wcfAction, Action<NetNamedPipeBinding> configureBinding = null) =>
            InvokeWcfThenClose<TChannel, TResult>(CreateDuplexNamedPipesChannel<TChannel>(callbacksObject, configureBinding), wcfAction);

        public static void InvokeWcfDuplexThenClose<TChannel>(object callbacksObject, Action<TChannel> wcfAction, Action<NetNamedPipeBinding> configureBinding = null) =>
            InvokeWcfThenClose<TChannel>(CreateDuplexNamedPipesChannel<TChannel>(callbacksObject, configureBinding), wcfAction);

        public static void InvokeWcfThenClose<TChannel>(Action<TChannel> wcfAction, Action<NetNamedPipeBinding> configureBinding = null) =>
            InvokeWcfThenClose<TChannel>(CreateNamedPipesChannel<TChannel>(configureBinding), wcfAction);

        public static TResult InvokeWcfThenClose<TChannel, TResult>(Func<TChannel, TResult> wcfAction, Action<NetNamedPipeBinding> configureBinding = null) =>
            InvokeWcfThenClose<TChannel, TResult>(CreateNamedPipesChannel<TChannel>(configureBinding), wcfAction);


        public static void InvokeWcfThenClose<TChannel>(this TChannel channel, Action<TChannel> wcfAction)
        {
            // Proxies from CreateChannel implement IChannel; for any other object the action still
            // runs, but nothing is closed or aborted.
            var communicationObject = channel as IChannel;
            bool success = false;
            try
            {
                wcfAction(channel);

                // Close sits inside the try so that a failing Close also leaves success false and
                // triggers Abort in finally.
                if (communicationObject != null)
                    communicationObject.Close();

                success = true;
            }
            catch (Exception ex)
            {
                // Exceptions from the action or from Close end here, and the caller cannot tell a
                // success from a failure.
                if (LogExceptions)
                    Logger.Trace(ex);
            }
            finally
            {
                // Abort tears the channel down even when it is faulted, where Close would throw.
                if (!success && communicationObject != null)
                    communicationObject.Abort();
            }
        }

        public static TResult InvokeWcfThenClose<TChannel, TResult>(this TChannel channel, Func<TChannel, TResult> wcfAction)
        {
            TResult res = default(TResult);

            // The result is captured through the closure; on failure it stays default(TResult),
            // such as false for bool or null for a reference type, which looks the same as a real
            // default answer.
            InvokeWcfThenClose(channel, (ch) =>
            {
                res = wcfAction(channel);
            });

            return res;
        }

        /// <summary>
        /// Unlike InvokeWcfThenClose, this leaves the channel open for reuse and returns whether
        /// the action ran without throwing.
        /// </summary>
        public static bool InvokeWcf<TChannel>(this TChannel channel, Action<TChannel> wcfAction)
        {
            var communicationObject = channel as ICommunicationObject;
            if (communicationObject == null)
                return false;
            try
            {
                // Closing, Closed and Faulted channels are refused up front; a Created channel is
                // opened by WCF on the first call.
                if (communicationObject.State != CommunicationState.Created &&
                    communicationObject.State != CommunicationState.Opened &&
                    communicationObject.State != CommunicationState.Opening)
                {
                    return false;
                }
                wcfAction(channel);
                return true;
            }
            catch (Exception ex)
            {
                if (LogExceptions)
                    Logger.Trace(ex);
                return false;
            }
        }

        public static TResult InvokeWcf<TChannel, TResult>(this TChannel channel, Func<TChannel, TResult> wcfAction)
        {
            TResult res = default(TResult);

            // The value returned is default(TResult) whenever the inner call returns false,
            // including when the channel's state is refused.
            InvokeWcf(channel, (ch) =>
            {
                res = wcfAction(channel);
            });

            return res;
        }

        public static TInterface CreateDuplexNamedPipesChannel<TInterface>(object callbacksObject, Action<NetNamedPipeBinding> configureBinding = null)
        {
            // The size limits of Int32.MaxValue keep large messages from being rejected, and the
            // maximal ReceiveTimeout keeps an idle duplex session from timing out.
            var binding = new NetNamedPipeBinding()
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue
            };

            binding.DisableSecurity();

            // The caller's hook runs after the defaults and DisableSecurity, so it can override
            // any of them.
            if (configureBinding != null)
                configureBinding(binding);

            // callbacksObject receives the calls the service makes back on the contract's callback
            // contract.
            var factory = new DuplexChannelFactory<TInterface>(callbacksObject, binding, CreateEndpointAddress(typeof(TInterface)));

            var channel = factory.CreateChannel();

            var contextChannel = channel as IContextChannel;
            // The operation timeout follows ReceiveTimeout, which is TimeSpan.MaxValue unless
            // configureBinding changed it, so calls wait for a reply without limit.
            if (contextChannel != null)
                contextChannel.OperationTimeout = binding.ReceiveTimeout;

            return channel;
        }

        public static TInterface CreateNamedPipesChannel<TInterface>(Action<NetNamedPipeBinding> configureBinding = null)
        {
            var binding = new NetNamedPipeBinding()
            {
                MaxReceivedMessageSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue
            };

            binding.DisableSecurity();

            if (configureBinding != null)
                configureBinding(binding);

            // Unlike the duplex version, OperationTimeout is not raised here, so this channel
            // keeps WCF's default operation timeout.
            var factory = new ChannelFactory<TInterface>(binding, CreateEndpointAddress(typeof(TInterface)));

            return factory.CreateChannel();
        }

        public static void DisableSecurity(this NetNamedPipeBinding binding)
        {
            binding.Security.Transport.ProtectionLevel = ProtectionLevel.None;
            binding.Security.Mode = NetNamedPipeSecurityMode.None;
        }

        /// <summary>
        /// Tries a graceful Close and falls back to Abort if Close throws, for example on a faulted
        /// channel; a null channel is ignored.
        /// </summary>
        public static void CloseWcfChannel(this IChannel wcfChannel)
        {
            if (wcfChannel == null)
                return;

            try
            {
                wcfChannel.Close();
            }
            catch
            {
                wcfChannel.Abort();
            }
        }

        static EndpointAddress CreateEndpointAddress(Type interfaceType)
        {
            return new EndpointAddress(String.Format("net.pipe://localhost/{0}/{1}/{1}", Assembly.GetEntryAssembly().GetName().Name, interfaceType.Name));
        }

        static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
