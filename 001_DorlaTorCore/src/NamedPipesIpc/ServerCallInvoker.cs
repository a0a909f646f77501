/*
 * Dispatches IPC messages from an IpcServer to registered handler objects by reflection, and sends
 * replies and broadcasts back over that server. A subtype of the form Interface.Method selects the
 * handler registered under the interface's simple name, plus one of its public methods. The
 * message content is deserialized into the method's single parameter, if it has one. An instance
 * handles either callbacks, which must return void, or method calls, which must return a Task
 * whose result goes back to the calling client. Handlers must be registered before their messages
 * arrive, and Dispose releases calls still waiting on a handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;

namespace DorlaTor.Core.NamedPipesIpc
{
    public class ServerCallInvoker : IServerCallInvoker, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetLogger("ipc.calls");
        private readonly IpcServer _ipcServer;
        /// <summary>
        /// Selects the mode. True accepts only Callback messages and false accepts only MethodCall
        /// messages; any other message is ignored with no reply.
        /// </summary>
        private readonly bool _callbacks;
        /// <summary>
        /// Keyed by the handler interface's Name rather than its full name, so two interfaces with
        /// the same simple name cannot both be registered.
        /// </summary>
        private Dictionary<string, object> _hubs = new Dictionary<string, object>();
        /// <summary>
        /// Dispose completes this as cancelled. Each pending method call races its handler's task
        /// against it.
        /// </summary>
        private TaskCompletionSource _disposeTks = new TaskCompletionSource();


        public ServerCallInvoker(IpcServer ipcServer, bool callbacks)
        {
            _ipcServer = ipcServer;
            // The subscription happens in the constructor, so messages can arrive before any
            // handler is registered; those get the hub-not-found error.
            _ipcServer.OnMessage += OnMessage;
            _callbacks = callbacks;
        }


        /// <summary>
        /// This is async void because it handles an event. The event raise returns at the first
        /// await that does not complete at once, so several calls can be in flight together.
        /// </summary>
        async void OnMessage(object sender, MessageEventArgs e)
        {
            if (_callbacks && e.Message.Type != IpcMessageType.Callback)
                return;
            if (!_callbacks && e.Message.Type != IpcMessageType.MethodCall)
                return;

            // Example: the subtype "IVpnHostSvc.StartTunnel" splits into hub IVpnHostSvc and
            // method StartTunnel. Anything without exactly one dot is rejected.
            var subTypeParts = e.Message.SubType.Split('.');
            void CannotParseSubType()
            {
                var error = new InvalidOperationException($"Invalid methodcall subtype: {e.Message}");
                Logger.Warn(error.Message);
                ReturnException(error);
            }
            if (subTypeParts.Length != 2)
            {
                CannotParseSubType();
                return;
            }

            var call = subTypeParts[0];
            var methodName = subTypeParts[1];

            if (!_hubs.TryGetValue(call, out var hubInstance))
            {
                var error = new InvalidOperationException("Hub not found: " + call + ". Use IServerCallInvoker.RegisterCallHandler to register it.");
                Logger.Warn(error.Message);
                ReturnException(error);
                return;
            }

            try
            {
                // Only public instance methods are considered. Overloads with the same name make
                // GetMethod throw AmbiguousMatchException, which the outer catch turns into an
                // error reply.
                var method = hubInstance.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                if (method == null)
                {
                    var error = new InvalidOperationException("Method " + methodName + " does not exist");
                    Logger.Warn(error.Message);
                    ReturnException(error);
                    return;
                }
                var methodParamCount = method.GetParameters().Length;
                // The limit of one parameter matches the clients, which send at most one argument
                // in Content.
                if (methodParamCount > 1)
                {
                    var error = new InvalidOperationException("Method " + methodName + " should have 0 or 1 paremeter");
                    Logger.Warn(error.Message);
                    ReturnException(error);
                    return;
                }

                var args1 = new object[0];
                if (methodParamCount > 0)
                {
                    var argType = method.GetParameters()[0].ParameterType;
                    object arg;
                    try
                    {
                        // The parameter type is the deserialization target. JSON and argument
                        // errors get a generic rejection reply. The log gives only the nested
                        // type-rejection message, or otherwise just the exception's type name, and
                        // never the payload.
                        arg = JsonHelper.DeserializeIpcPayload(e.Message.Content, argType);
                    }
                    catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
                    {
                        var typeRejection = FindTypeRejection(ex);
                        var reason = typeRejection != null
                            ? ProcessVerifier.SanitizeForLog(typeRejection.Message)
                            : ex.GetType().Name;
                        Logger.Error($"IPC payload rejected for {ProcessVerifier.SanitizeForLog(e.Message.SubType)}: {reason}");
                        ReturnException(new InvalidOperationException(
                            $"Payload for {ProcessVerifier.SanitizeForLog(e.Message.SubType)} was rejected"));
                        return;
                    }
                    // authenticated caller pid comes from the transport, never the wire
                    if (arg is ICallerScopedRequest scoped && e.Message.ClientPid > 0)
                        scoped.CallerPid = e.Message.ClientPid;
                    args1 = new[] { arg };
                }

                if (_callbacks)
                {
                    // Callbacks run synchronously here and send no reply when they succeed.
                    if (method.ReturnType != typeof(void))
                    {
                        var error = new InvalidOperationException("Method " + methodName + " should have void return type");
                        Logger.Warn(error.Message);
                        ReturnException(error);
                        return;
                    }
                    Logger.Trace($"Executing callback {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)})...");
                    method.Invoke(hubInstance, args1);
                    Logger.Trace($"Callback {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)}) completed");
                }
                else
                {
                    if (!typeof(Task).IsAssignableFrom(method.ReturnType))
                    {
                        var error = new InvalidOperationException("Method " + methodName + " should have Task return type");
                        Logger.Warn(error.Message);
                        ReturnException(error);
                        return;
                    }
                    Logger.Trace($"Executing {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)})...");

                    Task task = null;
                    try
                    {
                        // Invoke wraps handler exceptions in TargetInvocationException. The catch
                        // below unwraps it, so the client gets the handler's own exception type
                        // and message.
                        task = (Task)method.Invoke(hubInstance, args1);
                        // If Dispose wins the race, the call ends with no reply. Otherwise the
                        // await below rethrows a faulted or cancelled handler task.
                        var completed = await Task.WhenAny(task, _disposeTks.Task);
                        if (completed == _disposeTks.Task)
                        {
                            return;
                        }
                        await completed;
                    }
                    catch (Exception err)
                    {
                        if (err is TargetInvocationException)
                            err = err.InnerException;
                        if (!IpcAssemblyLoadDiagnostics.TryLog(Logger, LogLevel.Warn, err, "call=" + e.Message?.SubType, "invoke", LogDataSecurity.RemoveSensitiveData(e.Message.Content)))
                        {
                            Logger.Warn(err, $"Method {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)}) " +
                                $"failed with exception");
                        }
                        ReturnException(err);
                        return;
                    }

                    // The reply copies the request's Id as OriginalId and its ClientPid, which
                    // identify the request and the client that SendToSpecificClient addresses.
                    var ipcMessage = new IpcMessage
                    {
                        OriginalId = e.Message.Id,
                        ClientPid = e.Message.ClientPid,
                        Type = IpcMessageType.MethodCallResult
                    };

                    // Any generic argument on the return type is taken to mean Task<T>. Reading
                    // Result through dynamic does not block here, because the task has already
                    // completed.
                    if (method.ReturnType.GenericTypeArguments.Any())
                    {
                        object result = ((dynamic)task).Result;
                        try
                        {
                            ipcMessage.Content = JsonHelper.SerializeIpcPayload(result);
                        }
                        catch (JsonException ex)
                        {
                            Logger.Error("IPC result not serializable for " + ProcessVerifier.SanitizeForLog(e.Message.SubType) + " (" + ex.GetType().Name + ")");
                            ReturnException(new InvalidOperationException(
                                $"Result for {ProcessVerifier.SanitizeForLog(e.Message.SubType)} was rejected"));
                            return;
                        }
                        Logger.Trace($"Method {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)}) " +
                            $"returned {LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)}");
                    }
                    else
                    {
                        Logger.Trace($"Method {e.Message.SubType}({LogDataSecurity.RemoveSensitiveData(e.Message.Content)}) " +
                            $"completed");
                    }
                    // Tasks without a result still get a reply, with empty Content, so completion
                    // is reported for them too.
                    _ipcServer.SendToSpecificClient(ipcMessage);
                }
            }
            catch (AmbiguousMatchException)
            {
                var error = new InvalidOperationException("There are severak methods named " + methodName);
                Logger.Warn(error.Message);
                ReturnException(error);
            }
            catch (Exception ex)
            {
                // Failures that reach this point are only logged. That includes exceptions thrown
                // while sending a reply.
                if (!IpcAssemblyLoadDiagnostics.TryLog(Logger, LogLevel.Warn, ex, "call=" + e.Message?.SubType, "dispatch", "no result sent to client"))
                {
                    Logger.Warn(ex, $"IPC dispatch failed for {ProcessVerifier.SanitizeForLog(e.Message?.SubType)}; no result sent to client");
                }
            }

            // Builds an error reply that carries the exception's type name as SubType and its
            // message as Content. It is sent only when the server is on the service side;
            // otherwise the error is only logged by the caller.
            void ReturnException(Exception ex)
            {
                var ipcMessage = new IpcMessage
                {
                    OriginalId = e.Message.Id,
                    ClientPid = e.Message.ClientPid,
                    SubType = ex.GetType().Name,
                    Type = IpcMessageType.MethodCallException,
                    Content = ex.Message
                };
                if (!this._ipcServer.IsServiceSide)
                {
                    return;
                }
                _ipcServer.SendToSpecificClient(ipcMessage);
            }
        }

        // Find the type-allowlist rejection even when it is nested inside another exception.
        static IpcTypeNotAllowedException FindTypeRejection(Exception exception)
        {
            // Walks the InnerException chain from the outermost exception and returns the first
            // IpcTypeNotAllowedException it finds.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is IpcTypeNotAllowedException rejection)
                    return rejection;
            }
            return null;
        }

        public void BroadcastCallback(Type callbackType, string methodName, object args)
        {
            string serialized;
            try
            {
                // Args are serialized with the declared type object. A JsonException drops the
                // broadcast instead of reaching the caller.
                serialized = JsonHelper.SerializeIpcPayload(args, typeof(object));
            }
            catch (JsonException ex)
            {
                // Never put the payload into the log line or the cause.
                Logger.Error(ex, $"Dropping broadcast {callbackType.Name}.{methodName}: " +
                    $"arg type is not allowed on the IPC pipe");
                return;
            }
            // Callback subtypes use the same Interface.Method form that OnMessage splits on the
            // receiving side.
            var ipcMessage = new IpcMessage()
            {
                Type = IpcMessageType.Callback,
                SubType = callbackType.Name + "." + methodName,
                Content = serialized
            };
            Logger.Trace($"Sending broadcast {ipcMessage.SubType}({LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)})");
            _ipcServer.BroadcastCallback(ipcMessage);
        }

        public void BroadcastCallback(Type callbackType, string methodName)
        {
            // Overload for callbacks that take no argument; Content stays unset.
            var ipcMessage = new IpcMessage()
            {
                Type = IpcMessageType.Callback,
                SubType = callbackType.Name + "." + methodName
            };
            Logger.Trace($"Sending broadcast {ipcMessage.SubType}({LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)})");
            _ipcServer.BroadcastCallback(ipcMessage);
        }

        public void RegisterCallHandler(Type callHandlerType, object callHandlerInstance)
        {
            if (callHandlerType == null)
                throw new ArgumentException("callHandlerType shound not be empty");
            if (callHandlerInstance == null)
                throw new ArgumentException("callHandlerInstance shound not be empty");
            // The instance must implement the type. The type's Name becomes the key, so this
            // handler answers every subtype that starts with that name.
            if (!callHandlerType.IsAssignableFrom(callHandlerInstance.GetType()))
                throw new ArgumentException("callHandlerInstance does not implement callHandlerType");

            lock (_hubs)
            {
                try
                {
                    // Add throws ArgumentException on a duplicate key, and it is rethrown with a
                    // clearer message: only one handler is allowed per interface name.
                    _hubs.Add(callHandlerType.Name, callHandlerInstance);
                }
                catch (ArgumentException)
                {
                    throw new ArgumentException("Callback for callHandlerType is already registered");
                }
            }
        }


        public void UnregisterCallHandler(Type callHandlerType, object callHandlerInstance)
        {
            lock (_hubs)
            {
                object callbackToUnregister;
                // Unregistering an unknown name does nothing, but a different instance under that
                // name throws, so only the registered object can remove the entry.
                if (!_hubs.TryGetValue(callHandlerType.Name, out callbackToUnregister))
                    return;
                if (callbackToUnregister != callHandlerInstance)
                {
                    throw new ArgumentException($"Callback {callHandlerType} has different instance");
                }
                _hubs.Remove(callHandlerType.Name);
            }
        }

        public void Dispose()
        {
            // TrySetCanceled makes repeated Dispose calls harmless and wakes every pending WhenAny
            // in OnMessage.
            _disposeTks.TrySetCanceled();
        }
    }
}
