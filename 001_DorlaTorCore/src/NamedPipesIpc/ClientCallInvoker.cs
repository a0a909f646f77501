/*
 * Turns typed interface calls into IPC method-call messages sent through an IpcClient, then turns
 * the server's replies back into results or exceptions. Each request's Id goes into a shared table
 * of pending completions, and OnServerMessage matches a reply's OriginalId against that table to
 * finish the waiting call. A disconnect fails the pending calls and Dispose cancels them.
 * Subscribe lazily builds a ServerCallInvoker over the client's callback server for registered
 * handlers.
 */
using NLog;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;

using Task = System.Threading.Tasks.Task;

namespace DorlaTor.Core.NamedPipesIpc;

public class ClientCallInvoker : IClientCallInvoker, IDisposable
{
    private static readonly Logger Logger = LogManager.GetLogger("ipc.calls");

    private IpcClient _ipcClient;
    private ServerCallInvoker _callbackCallsInvoker;
    /// <summary>
    /// Pending calls are keyed by request message Id. The dictionary is also the lock object for
    /// every method that touches it.
    /// </summary>
    private Dictionary<int, TaskCompletionSource<IpcMessage>> _calls = new Dictionary<int, TaskCompletionSource<IpcMessage>>();

    public ClientCallInvoker(IpcClient ipcClient)
    {
        _ipcClient = ipcClient;
        _ipcClient.OnServerMessage += OnServerMessage;
        _ipcClient.OnDisconnected += OnDisconnected;
    }

    private void OnDisconnected(object sender, EventArgs e)
    {
        lock (_calls)
        {
            foreach (var call in _calls.Values)
            {
                // TrySetException leaves calls that already completed untouched, and awaiting
                // callers receive IpcDisconnectedException.
                call.TrySetException(new IpcDisconnectedException());
            }
        }
    }

    private void OnServerMessage(object sender, MessageEventArgs e)
    {
        // Only call results and call exceptions answer a pending call, so every other message type
        // is ignored here.
        if (e.Message.Type != IpcMessageType.MethodCallResult && e.Message.Type != IpcMessageType.MethodCallException)
        {
            return;
        }

        lock (_calls)
        {
            // Remove both finds and retires the entry, so a second reply with the same OriginalId
            // finds nothing and is only logged as a warning.
            if (_calls.Remove(e.Message.OriginalId, out var responseTask))
            {
                responseTask.TrySetResult(e.Message);
            }
            else
            {
                Logger.Warn($"Call initiator {e.Message.OriginalId} was not found");
            }
        }
    }

    public async Task ExecuteCallAsync(Type interfaceType, string methodName)
    {
        // SubType is the interface's short type name plus the method name, without the namespace.
        // For example, interface IStatus with method Refresh gives "IStatus.Refresh".
        var requestMessage = new IpcMessage
        {
            Type = IpcMessageType.MethodCall,
            SubType = $"{interfaceType.Name}.{methodName}",
        };

        await CallMethod(requestMessage);
    }

    public async Task ExecuteCallAsync(Type interfaceType, string methodName, object args)
    {
        var requestMessage = new IpcMessage
        {
            Type = IpcMessageType.MethodCall,
            SubType = $"{interfaceType.Name}.{methodName}",
            Content = JsonHelper.SerializeIpcPayload(args)
        };

        await CallMethod(requestMessage);
    }

    public async Task<TResult> ExecuteCallAsync<TResult>(Type interfaceType, string methodName)
    {
        var requestMessage = new IpcMessage
        {
            Type = IpcMessageType.MethodCall,
            SubType = $"{interfaceType.Name}.{methodName}",
        };

        var resultJson = await CallMethod(requestMessage);

        return JsonHelper.DeserializeIpcPayload<TResult>(resultJson);
    }

    public async Task<TResult> ExecuteCallAsync<TResult>(Type interfaceType, string methodName, object args)
    {
        var requestMessage = new IpcMessage
        {
            Type = IpcMessageType.MethodCall,
            SubType = $"{interfaceType.Name}.{methodName}",
            Content = JsonHelper.SerializeIpcPayload(args)
        };

        var resultJson = await CallMethod(requestMessage);

        return JsonHelper.DeserializeIpcPayload<TResult>(resultJson);
    }

    private async Task<string> CallMethod(IpcMessage ipcMessage)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside TrySetResult, which OnServerMessage calls while holding the lock.
        var responseTask = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_calls)
        {
            Logger.Trace($"Calling remote {ipcMessage.SubType}({LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)})");

            _ipcClient.SendMessage(ipcMessage);
            Logger.Trace($"Remote call {ipcMessage.SubType} sent");
            // Send and registration share one lock with OnServerMessage, so a reply handled on
            // another thread waits until this entry exists instead of being logged as unknown.
            _calls[ipcMessage.Id] = responseTask;
        }

        var response = await responseTask.Task;

        // A remote exception arrives as a reply whose SubType and Content are handed to
        // IpcMethodThrownException, which is thrown to the caller.
        if (response.Type == IpcMessageType.MethodCallException)
        {
            Logger.Warn($"Remote call {ipcMessage.SubType}({LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)}) failed with exception: {response.SubType} {response.Content}");
            throw new IpcMethodThrownException(response.SubType, response.Content);
        }

        Logger.Trace($"Remote call {ipcMessage.SubType}({LogDataSecurity.RemoveSensitiveData(ipcMessage.Content)}) returned {LogDataSecurity.RemoveSensitiveData(response.Content)}");

        return response.Content;
    }

    public void Subscribe(Type callbackType, object callbackHandler)
    {
        if (_callbackCallsInvoker == null)
        {
            _callbackCallsInvoker = new ServerCallInvoker(_ipcClient._callbackServer, true);
        }

        _callbackCallsInvoker.RegisterCallHandler(callbackType, callbackHandler);
        Logger.Info($"Call handler registered for {callbackType}: {callbackHandler}");
    }

    public void Unsubscribe(Type callbackType, object callbackHandler)
    {
        // Unsubscribing before any Subscribe is a no-op.
        if (_callbackCallsInvoker == null)
        {
            return;
        }

        _callbackCallsInvoker.UnregisterCallHandler(callbackType, callbackHandler);
        Logger.Info($"Call handler unregistered for {callbackType}: {callbackHandler}");
    }

    public void Dispose()
    {
        // Pending calls are cancelled, so awaiting callers get a TaskCanceledException.
        lock (_calls)
        {
            foreach (var call in _calls.Values)
            {
                call.TrySetCanceled();
            }
        }

        _callbackCallsInvoker?.Dispose();
        Logger.Trace("Disposed");
    }
}
