/*
 * Polls a local service over a named-pipes WCF channel and raises callbacks when the value it
 * reports moves between zero and positive. Callers register handlers through the Add/Remove pairs
 * and then call Start. Each check runs under a lock on the timer, queries ReachService, compares
 * the result with lastReportedValue, and queues the matching handlers as thread-pool tasks. Stop
 * halts polling, asks the service to stop monitoring and clears the recorded value.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.InterProcCommunication;
namespace ServiceMonitoring
{
    class ServiceMonitor
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        IServiceMonitorSvc localService;
        readonly Timer monitorTimer;
        /// <summary>
        /// This holds the last ReachService result; it is 0 after a failed call or after Stop, and
        /// positive means the service answered.
        /// </summary>
        int lastReportedValue = 0;
        /// <summary>
        /// The first check fires UserServiceStopped only if the service is already connected, and
        /// it never fires a disconnect.
        /// </summary>
        bool initial = true;
        /// <summary>
        /// This is set once a disconnect has closed the channel, and from then on a reconnection
        /// fires UserServiceStarted instead of UserServiceStopped.
        /// </summary>
        bool channelDisposed = false;
        DateTime lastConnectionProblemTraceTime;
        Action UserServiceStopped;
        Action UserServiceStarted;
        Action UserServiceBroken;

        /// <summary>
        /// Lock-free subscribe: a combined copy is stored only if the field still holds the value
        /// read, and otherwise the loop retries with the newer value. This pair updates
        /// UserServiceStopped, the Changed pair updates UserServiceStarted, and the Lost pair
        /// updates UserServiceBroken.
        /// </summary>
        public void AddServiceReachable(Action handler)
        {
            Action current = UserServiceStopped;
            Action original;
            do
            {
                original = current;
                Action updated = original + handler;
                current = Interlocked.CompareExchange(ref UserServiceStopped, updated, original);
            } while (current != original);
        }

        public void RemoveServiceReachable(Action handler)
        {
            Action current = UserServiceStopped;
            Action original;
            do
            {
                original = current;
                Action updated = original - handler;
                current = Interlocked.CompareExchange(ref UserServiceStopped, updated, original);
            } while (current != original);
        }

        public void AddServiceChanged(Action handler)
        {
            Action current = UserServiceStarted;
            Action original;
            do
            {
                original = current;
                Action updated = original + handler;
                current = Interlocked.CompareExchange(ref UserServiceStarted, updated, original);
            } while (current != original);
        }

        public void RemoveServiceChanged(Action handler)
        {
            Action current = UserServiceStarted;
            Action original;
            do
            {
                original = current;
                Action updated = original - handler;
                current = Interlocked.CompareExchange(ref UserServiceStarted, updated, original);
            } while (current != original);
        }

        public void AddServiceLost(Action handler)
        {
            Action current = UserServiceBroken;
            Action original;
            do
            {
                original = current;
                Action updated = original + handler;
                current = Interlocked.CompareExchange(ref UserServiceBroken, updated, original);
            } while (current != original);
        }

        public void RemoveServiceLost(Action handler)
        {
            Action current = UserServiceBroken;
            Action original;
            do
            {
                original = current;
                Action updated = original - handler;
                current = Interlocked.CompareExchange(ref UserServiceBroken, updated, original);
            } while (current != original);
        }

        public bool HasServices()
        {
            return lastReportedValue > 0;
        }

        public ServiceMonitor()
        {
            initial = true;
            lastConnectionProblemTraceTime = DateTime.MinValue;
            // The timer is created disabled, and Start arms it as a one-shot. Each check then
            // re-arms it, so checks never overlap.
            monitorTimer = new Timer(CheckServiceConnected, null, -1, -1);
        }

        void CheckServiceConnected(object dummy)
        {
            lock (monitorTimer)
            {
                // A non-positive last value means no live connection, so the old channel is closed
                // and replaced before the query.
                if (!HasServices())
                {
                    CreateLocalSvc();
                }
                int currentValue = 0;
                try
                {
                    currentValue = localService.ReachService();
                }
                catch (Exception ex)
                {
                    // Endpoint-not-found errors and timeouts are traced at most once a minute, and
                    // any other exception is logged as an error. In every case currentValue stays
                    // 0.
                    if (ex is EndpointNotFoundException || ex is TimeoutException)
                    {
                        var now = DateTime.Now;
                        if (lastConnectionProblemTraceTime < now.AddMinutes(-1))
                        {
                            lastConnectionProblemTraceTime = now;
                            logger.Trace("Windows service not connected yet");
                        }
                    }
                    else
                    {
                        logger.Error(ex);
                    }
                }
                var connected = currentValue > 0;
                // A change between two positive values also counts as connectedChange. For
                // example, 0 then 1 fires UserServiceStopped, or UserServiceStarted after a
                // disconnect has been seen, and 1 then 0 closes the channel and fires
                // UserServiceBroken.
                var connectedChange = connected && currentValue != lastReportedValue;
                var disconnectedChange = !connected && currentValue != lastReportedValue;
                if (initial)
                {
                    if (connected)
                        StartUserApp(UserServiceStopped);
                    initial = false;
                }
                else if (connectedChange)
                {
                    StartUserApp(channelDisposed ? UserServiceStarted : UserServiceStopped);
                }
                else if (disconnectedChange)
                {
                    Wcf.CloseWcfChannel(localService as IChannel);
                    channelDisposed = true;
                    StartUserApp(UserServiceBroken);
                }
                lastReportedValue = currentValue;
                // The next one-shot check is scheduled three seconds out, and only after this one
                // has finished.
                monitorTimer.Change(3000, -1);
            }
        }

        void StartUserApp(Action action)
        {
            // Handlers run on the default thread-pool scheduler, so they don't run under the
            // monitor lock.
            if (action != null)
                Task.Factory.StartNew(action, System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        public void Start()
        {
            lock (monitorTimer)
            {
                monitorTimer.Change(0, -1);
                logger.Info("Service monitoring started");
            }
        }

        public void Stop()
        {
            lock (monitorTimer)
            {
                logger.Info("Service monitoring stopping");
                monitorTimer.Change(-1, -1);
                Wcf.InvokeWcfThenClose(localService, x => x.StopMonitoring());
                // Resetting the value to 0 makes the first check after a later Start build a fresh
                // channel.
                lastReportedValue = 0;
                logger.Info("Service monitoring stopped");
            }
        }

        void CreateLocalSvc()
        {
            Wcf.CloseWcfChannel(localService as IChannel);
            // The two-second send timeout keeps a hung ReachService call shorter than the
            // three-second polling interval.
            localService = Wcf.CreateNamedPipesChannel<IServiceMonitorSvc>(b => b.SendTimeout = TimeSpan.FromSeconds(2));
        }
    }
}
