using System.Threading;
using System.Windows.Threading;

namespace DorlaTor.Misc
{
    /// <summary>
    /// A single STA thread with its own dispatcher, used by image loading because WPF imaging
    /// objects need STA.
    /// </summary>
    public static class BackgroundStaThread
    {
        /// <summary>
        /// Variables.
        /// </summary>
        private static readonly Thread Thread;

        public static Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        static BackgroundStaThread()
        {
            // Background thread is a background cause our app should terminate when the app terminates
            Thread = new Thread(StartThread);
            Thread.SetApartmentState(ApartmentState.STA);
            // Background, so it does not keep the process alive at exit.
            Thread.IsBackground = true;
            Thread.Start();
        }

        private static void StartThread()
        {
            Dispatcher.Run();
        }

        /// <summary>
        /// Must be called before Dispatcher is used, since Dispatcher stays null until then. It
        /// spins until Dispatcher.Run has created the thread's dispatcher.
        /// </summary>
        public static void Init()
        {
            SpinWait.SpinUntil(() => Dispatcher.FromThread(Thread) != null);
            Dispatcher = Dispatcher.FromThread(Thread); // Initialize BackgroundStaThread.Dispatcher
        }
    }
}
