/*
 * Builds client proxies for service interfaces at runtime using DispatchProxy. Every call on an
 * interface method arrives in Invoke. Invoke accepts only methods returning Task or Task<T> and
 * forwards the interface type, the method name and at most one argument to the client call
 * invoker. For Task<T>, a generic helper is closed over T by reflection, so the caller gets back a
 * real Task<T> it can await.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;


namespace DorlaTor.Core.NamedPipesIpc
{
    public class SvcClientFactory
    {
        private readonly IClientCallInvoker _clientCallInvoker;

        public SvcClientFactory(IClientCallInvoker clientCallInvoker)
        {
            // The invoker is required at construction, and every proxy this factory creates shares
            // it.
            _clientCallInvoker = clientCallInvoker ?? throw new ArgumentNullException(nameof(clientCallInvoker));
        }

        public object Create(Type interfaceToImplement)
        {
            // DispatchProxy creates the instance through a parameterless constructor, so the
            // invoker and interface are supplied right after through SetParameters. The target
            // must be an interface type.
            var instance = DispatchProxy.Create(interfaceToImplement, typeof(DelegatingAsyncDispatchProxy));

            ((DelegatingAsyncDispatchProxy)instance).SetParameters(_clientCallInvoker, interfaceToImplement);

            return instance;
        }

        public TInterface Create<TInterface>()
        {
            // The cast matches because DispatchProxy.Create returns an object that implements the
            // requested interface.
            return (TInterface)Create(typeof(TInterface));
        }

        private class DelegatingAsyncDispatchProxy : DispatchProxy
        {
            private IClientCallInvoker _callInvoker;
            private Type _interfaceToImplement;

            public void SetParameters(IClientCallInvoker callInvoker, Type interfaceToImplement)
            {
                _callInvoker = callInvoker;
                _interfaceToImplement = interfaceToImplement;
            }

            /// <summary>
            /// Any other return type, including void, synchronous results and other awaitables, is
            /// rejected when the method is called, not when the proxy is created.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (targetMethod.ReturnType == typeof(Task))
                {
                    return InterceptAsync(targetMethod, args);
                }
                else if (targetMethod.ReturnType.IsGenericType && targetMethod.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    return InterceptAsyncGeneric(targetMethod, args);
                }
                else
                {
                    throw new NotSupportedException("Only async methods returning Task or Task<T> are supported.");
                }
            }

            private Task InterceptAsync(MethodInfo method, object[] args)
            {
                // With no arguments, the invoker overload without a payload is used; more than one
                // argument is refused.
                if (args.Length > 1)
                    throw new NotSupportedException("Only up to 1 arg supported (limitation in ClientCallInvoker). " + method.Name);
                if (args.Length == 0)
                    return _callInvoker.ExecuteCallAsync(_interfaceToImplement, method.Name);
                else
                    return _callInvoker.ExecuteCallAsync(_interfaceToImplement, method.Name, args[0]);
            }

            private object InterceptAsyncGeneric(MethodInfo method, object[] args)
            {

                if (args.Length > 1)
                    throw new NotSupportedException("Only up to 1 arg supported. (limitation in ClientCallInvoker) " + method.Name);

                // Example: for Task<UserProfile>, resultType is UserProfile and the helper is
                // closed as InterceptAsyncGenericInternal<UserProfile>. The Task<UserProfile> it
                // returns, passed back as object, matches the interface's return type.
                var resultType = method.ReturnType.GetGenericArguments()[0];

                var methodToCall = typeof(DelegatingAsyncDispatchProxy)
                    .GetMethod(nameof(InterceptAsyncGenericInternal), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(resultType);

                return methodToCall.Invoke(this, new object[] { method, args });
            }

            private async Task<TResult> InterceptAsyncGenericInternal<TResult>(MethodInfo method, object[] args)
            {
                // Awaiting here turns the invoker's Task<TResult> into this method's own task. The
                // caller has already checked the argument count.
                if (args.Length == 0)
                {
                    return await _callInvoker.ExecuteCallAsync<TResult>(_interfaceToImplement, method.Name);
                }
                else
                {
                    return await _callInvoker.ExecuteCallAsync<TResult>(_interfaceToImplement, method.Name, args[0]);
                }
            }
        }
    }
}
