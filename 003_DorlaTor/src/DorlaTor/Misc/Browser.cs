using System;
using System.Threading;
using System.Windows;
using NLog;

namespace DorlaTor.Misc
{
    /// <summary>
    /// Opends a webpage in the default browser.
    /// </summary>
    public class Browser
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Opens a url in the default browser in a thread pool's thread.
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Keeps the url as given for logging, because url is replaced with the expanded
                // one below.
                var rawUrl = url;
                // add params do the URL
                url = Utils.InfalteDomainAndToken(url);
                // A null result from the expansion means nothing is opened.
                if (url == null)
                {
                    return;
                }

                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Failed to open url in the default browser. {rawUrl}");

                    // Likely no default browser / invalid url, alert the user about the issue
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            Clipboard.SetText(url);
                            MessageBox.Show(
                                "Failed to open the link in the default browser. " +
                                "We copied the link to the clipboard, please paste it into your " +
                                $"browser to open the page.",
                                "Failed to open the link.",
                                MessageBoxButton.OK);
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception, 
                                "Failed to notify user about the issue with the default browser or url");
                        }
                    }));
                }
            });
        }
    }
}
