/*
 * Static helpers for process paths and the app version, a random pick from a sequence, a scan for
 * a port with no TCP listener, and lazy splitting of text into lines. Path values come from
 * DorlaTorProcess, and the one shared Random instance backs the Random extension.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using Architecture = System.Runtime.InteropServices.Architecture;

namespace DorlaTor.Core
{
    public static class Utils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Random random = new Random();

        public static string GetUiExePath()
        {
            return DorlaTorProcess.UiExePath;
        }

        public static string GetDefaultServiceName()
        {
            return Path.GetFileNameWithoutExtension(DorlaTorProcess.ExePath);
        }

        public static Version GetCurrentAppVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Arm64 processes get "winarm"; every other architecture gets "win".
        /// </summary>
        public static string OsPlatformPrefix => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "winarm" : "win";

        public static T Random<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                throw new ArgumentNullException(nameof(enumerable));
            }

            // Lists are indexed directly and other sequences are copied once so Count and indexing
            // work; an empty sequence yields default(T) instead of throwing.
            var list = enumerable as IList<T> ?? enumerable.ToList();
            return list.Count == 0 ? default(T) : list[random.Next(0, list.Count)];
        }

        /// <summary>
        /// Returns the first port in [startingPort, maxPort] with no active TCP listener, e.g.
        /// 9000..9002 with 9000 and 9001 taken gives 9002; if every port is taken, startingPort is
        /// returned anyway.
        /// </summary>
        public static int GetFreePort(int startingPort, int maxPort)
        {
            IPEndPoint[] endPoints = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            List<int> ports = new List<int>();

            foreach (IPEndPoint item in endPoints)
            {
                ports.Add(item.Port);
            }

            int port = startingPort;

            for (int x = startingPort; x <= maxPort; x++)
            {
                if (!ports.Contains(x))
                {
                    port = x;
                    break;
                }
            }

            return port;
        }

        public static IEnumerable<string> TextToArray(string text)
        {
            // Runs lazily: the reader is created only when enumeration starts and is disposed when
            // it ends.
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }
    }
}
