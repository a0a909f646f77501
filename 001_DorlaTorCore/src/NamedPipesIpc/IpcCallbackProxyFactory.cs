/*
 * Creates runtime proxies for callback interfaces, so that each method call is broadcast through
 * the IServerCallInvoker as a callback named by the interface type and method. Create generates
 * the proxy and then hands it the invoker and interface type, which Invoke needs. No result
 * travels back, so return values are synthesized locally.
 */
using System.Reflection;

namespace DorlaTor.Core.NamedPipesIpc
{
    public class IpcCallbackProxyFactory
    {
        private readonly IServerCallInvoker _serverCallInvoker;

        public IpcCallbackProxyFactory(IServerCallInvoker serverCallInvoker)
        {
            _serverCallInvoker = serverCallInvoker;
        }

        public object Create(Type interfaceToImplement)
        {
            var proxy = DispatchProxy.Create(interfaceToImplement, typeof(DelegatingSyncDispatchProxy));

            ((DelegatingSyncDispatchProxy)proxy).SetParameters(_serverCallInvoker, interfaceToImplement);

            return proxy;
        }

        public TInterface Create<TInterface>()
        {
            return (TInterface)Create(typeof(TInterface));
        }

        private class DelegatingSyncDispatchProxy : DispatchProxy
        {
            private IServerCallInvoker _callInvoker;
            private Type _interfaceToImplement;

            public void SetParameters(IServerCallInvoker callInvoker, Type interfaceToImplement)
            {
                _callInvoker = callInvoker;
                _interfaceToImplement = interfaceToImplement;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // More than one argument throws NotSupportedException before anything is
                // broadcast, while zero or one argument picks the matching BroadcastCallback
                // overload.
                if (args.Length > 1)
                {
                    throw new NotSupportedException("Only up to 1 arg supported (ServerCallInvoker limitation). " + targetMethod.Name);
                }

                if (args.Length > 0)
                {
                    _callInvoker.BroadcastCallback(_interfaceToImplement, targetMethod.Name, args[0]);
                }
                else
                {
                    _callInvoker.BroadcastCallback(_interfaceToImplement, targetMethod.Name);
                }

                if (targetMethod.ReturnType == typeof(void))
                {
                    return null;
                }

                // Reference return types get null, so a method returning string yields null.
                if (!targetMethod.ReturnType.IsValueType)
                {
                    return null;
                }

                // Value types get their default value, so int yields 0 and bool yields false.
                return Activator.CreateInstance(targetMethod.ReturnType);
            }
        }
    }
}
