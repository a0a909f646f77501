/*
 * Wraps any interface implementation in a Castle DynamicProxy that logs each call to a logger
 * named after the target's concrete type. One generator and one interceptor are shared by all
 * proxies. On entry it logs the method name with JSON-serialized arguments at Trace, or only the
 * method signature when Trace is off. Exceptions from the target are logged and rethrown
 * unchanged. In the overload for methods that return a result, cancellation is logged at Info
 * instead of Error.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;

namespace DorlaTor.Core.Misc
{
    public static class LoggingProxy
    {
        private static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();
        private static readonly MethodLoggingInterceptor Interceptor = new MethodLoggingInterceptor();

        public static object CreateProxy(Type interfaceToProxy, object target)
        {
            // The proxy forwards each interface call to target through the shared interceptor.
            return ProxyGenerator.CreateInterfaceProxyWithTargetInterface(interfaceToProxy, target, Interceptor);
        }

        public static TInterface CreateProxy<TInterface>(TInterface target)
        {
            // The generated proxy implements TInterface, so the cast succeeds.
            return (TInterface) CreateProxy(typeof(TInterface), target);
        }

        private class MethodLoggingInterceptor : AsyncInterceptorBase
        {
            private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
            private static readonly StringEnumConverter StringEnumConverter = new StringEnumConverter();
            /// <summary>
            /// Keyed by the target type's full name, so LogManager.GetLogger runs once per type.
            /// </summary>
            private static readonly ConcurrentDictionary<string, Logger> LoggersCache = new ConcurrentDictionary<string, Logger>();

            protected override async Task InterceptAsync(IInvocation invocation, 
                IInvocationProceedInfo proceedInfo, Func<IInvocation, 
                IInvocationProceedInfo, Task> proceed)
            {
                // The logger is named after the implementing class, not the interface, so output
                // appears under that class.
                var targetLogger = LoggersCache.GetOrAdd(invocation.TargetType.FullName, LogManager.GetLogger);
                LogMethodEntryAndArguments(targetLogger, invocation);
                try
                {
                    await proceed(invocation, proceedInfo).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // This overload has no cancellation case, so an OperationCanceledException
                    // from a method without a result is logged as an Error.
                    targetLogger.Error(ex, invocation.Method.Name + " threw exception.");
                    throw;
                }
            }

            protected override async Task<TResult> InterceptAsync<TResult>(IInvocation invocation, 
                IInvocationProceedInfo proceedInfo, Func<IInvocation, IInvocationProceedInfo, Task<TResult>> proceed)
            {
                var targetLogger = LoggersCache.GetOrAdd(invocation.TargetType.FullName, LogManager.GetLogger);
                LogMethodEntryAndArguments(targetLogger, invocation);
                try
                {
                    return await proceed(invocation, proceedInfo).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException)
                    {
                        targetLogger.Info(ex, invocation.Method.Name + " : ");
                        throw;
                    }
                    
                    targetLogger.Error(ex, invocation.Method.Name + " threw exception.");
                    throw;
                }
            }

            /// <summary>
            /// Any exception thrown while logging is caught and reported through the interceptor's
            /// own logger, so it does not stop the call.
            /// </summary>
            private void LogMethodEntryAndArguments(ILogger logger, IInvocation invocation)
            {
                try
                {
                    if (logger.IsTraceEnabled)
                    {
                        logger.Trace(BuildMethodNameWithArgsString(invocation));
                    }
                    else
                    {
                        // MethodInfo.ToString gives the return and parameter types but no argument
                        // values.
                        logger.Debug($"{invocation.Method}(...)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex,"Unexpected exception in the logging interceptor.");
                }
            }

            /// <summary>
            /// For a call Foo(5, "a") this builds Foo(5,"a"). The trailing comma is cut by
            /// shortening Length, and a call with no arguments gives Foo().
            /// </summary>
            private static string BuildMethodNameWithArgsString(IInvocation invocation)
            {
                var msgBuilder = new StringBuilder(100);
                msgBuilder.Append(invocation.Method.Name).
                    Append('(');
                
                for (var i = 0; i < invocation.Arguments.Length; i++)
                {
                    var serializedArg = Serialize(invocation.GetArgumentValue(i));
                    msgBuilder.Append(serializedArg).
                        Append(',');
                }
                
                if (invocation.Arguments.Length > 0)
                {
                    msgBuilder.Length--;
                }

                msgBuilder.Append(')');

                return msgBuilder.ToString();
            }

            /// <summary>
            /// Null prints as "null", and enums print by name through StringEnumConverter. If JSON
            /// serialization throws, the method falls back to ToString.
            /// </summary>
            static string Serialize(object obj)
            {
                if (obj == null)
                {
                    return "null";
                }

                try
                {
                    return JsonConvert.SerializeObject(obj, StringEnumConverter);
                }
                catch
                {
                    return obj.ToString() ?? "null";
                }
            }
        }
    }
}
