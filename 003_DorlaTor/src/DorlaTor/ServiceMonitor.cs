/*
 * Watches the background Windows service over a named-pipe WCF channel and raises connected,
 * reconnected and disconnected events as the process id it reports changes. A one-shot timer runs
 * each check, and the check re-arms the timer four seconds after it finishes. The timer object is
 * also the lock that serializes checks with StartMonitoring and StopMonitoring. Events go to the
 * thread pool, so handlers run outside the lock.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using IChannel = System.ServiceModel.Channels.IChannel;
using Wcf = DorlaTor.Core.InterProcCommunication.Wcf;

namespace DorlaTor
{
    internal class ServiceMonitor
    {
        public event Action WinServiceConnected;
        public event Action WinServiceReconnected;
        public event Action WinServiceDisconnected;

        private IServiceMonitorSvc winSvcMon;
        private readonly Timer aliveCheckTimer;
        private int servicePid;
        /// <summary>
        /// Set at the first disconnect, so that when the service comes back it is reported as a
        /// reconnect rather than a first connection.
        /// </summary>
        private bool isReconnect;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public bool IsServiceReachable
        {
            get { return this.servicePid > 0; }
        }

        public ServiceMonitor()
        {
            // Created disarmed; StartMonitoring fires it once and every callback re-arms it.
            this.aliveCheckTimer = new Timer(this.CheckIfWindowsServiceAlive, null, Timeout.Infinite, Timeout.Infinite);
        }

        private bool isFirstCheck = true;
        private DateTime loggedServiceNotConnnected = DateTime.MinValue;
        
        private void CheckIfWindowsServiceAlive(object state)
        {
            lock (this.aliveCheckTimer)
            {
                // A stored pid of zero, as before the first check or after a disconnect, means a
                // fresh channel is built first.
                if (!this.IsServiceReachable)
                {
                    this.RecreateWcfChannel();
                }

                // This local shadows the field, so the previous pid stays comparable until it is
                // stored below.
                int servicePid = 0;
                try
                {
                    servicePid = winSvcMon.ReachService();
                }
                catch (Exception ex)
                {
                    // These two mean the service is absent or slow, and they are traced at most
                    // once a minute. Any other error is logged in full, and either way the pid
                    // stays 0.
                    if (ex is EndpointNotFoundException || ex is TimeoutException)
                    {
                        DateTime now = DateTime.Now;

                        if (loggedServiceNotConnnected < now.AddMinutes(-1))
                        {
                            loggedServiceNotConnnected = now;

                            Logger.Trace("Windows service not connected yet");
                        }
                    }
                    else
                    {
                        Logger.Error(ex);
                    }
                }

                var alive = servicePid > 0;
                // Example: a previous pid of 0 and a new pid of 1234 gives reconnected. Going from
                // 1234 to 0 gives disconnected. Staying at 1234 gives neither.
                var serviceReconnected = alive && servicePid != this.servicePid;
                var serviceDisconnected = !alive && servicePid != this.servicePid;
                
                if (this.isFirstCheck)
                {
                    if (alive)
                    {
                        this.RaiseEventAsync(this.WinServiceConnected);
                    }

                    this.isFirstCheck = false;
                }
                else if (serviceReconnected)
                {
                    this.RaiseEventAsync(
                        this.isReconnect ? this.WinServiceReconnected : this.WinServiceConnected
                    );
                }
                else if (serviceDisconnected)
                {
                    // The channel is closed here; the next check sees pid 0 and rebuilds it.
                    Wcf.CloseWcfChannel(this.winSvcMon as IChannel);
                    this.isReconnect = true;
                    this.RaiseEventAsync(this.WinServiceDisconnected);
                }

                this.servicePid = servicePid;
                this.aliveCheckTimer.Change(4000, Timeout.Infinite);
            }
        }

        private void RaiseEventAsync(Action ev)
        {
            if (ev != null)
            {
                // A null event means no subscribers. TaskScheduler.Default runs the handler on the
                // thread pool whatever scheduler the caller has.
                Task.Factory.StartNew(
                    ev,
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    TaskScheduler.Default
                );
            }
        }

        public void StartMonitoring()
        {
            lock (this.aliveCheckTimer)
            {
                this.aliveCheckTimer.Change(0, Timeout.Infinite);

                Logger.Info("Service monitoring started");
            }
        }

        public void StopMonitoring()
        {
            lock (this.aliveCheckTimer)
            {
                Logger.Info("Service monitoring stopping");

                // The timer is disarmed first, so no new check starts while the service is told to
                // stop.
                this.aliveCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);

                Wcf.InvokeWcfThenClose<IServiceMonitorSvc>(
                    this.winSvcMon,
                    s => s.StopMonitoring()
                );

                Logger.Info("Service monitoring stopped");
            }
        }
        
        private void RecreateWcfChannel()
        {
            Wcf.CloseWcfChannel(this.winSvcMon as IChannel);
            
            // The two-second send timeout bounds how long ReachService can block a check before a
            // TimeoutException.
            this.winSvcMon = Wcf.CreateNamedPipesChannel<IServiceMonitorSvc>(
                b => b.SendTimeout = TimeSpan.FromSeconds(2)
            );
        }
    }
}
