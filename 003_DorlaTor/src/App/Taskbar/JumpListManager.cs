/*
 * Builds taskbar jump list entries that relaunch the executable with sign-out or exit arguments,
 * and swaps them when the shown WPF page changes. InitializeJumpLists must run first: it sets the
 * taskbar application id and fills the shared static links and page table that UpdateJumpList
 * reads. On platforms without taskbar support both methods do nothing.
 */
using App.Startup;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Taskbar;
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace App.Taskbar
{
    public static class JumpListManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void InitializeJumpLists(string appId)
        {
            if (!TaskbarManager.IsPlatformSupported)
            {
                return;
            }

            try
            {
                // If setting the id or building the links throws, a warning is logged and the
                // links and table stay unset.
                TaskbarManager.Instance.ApplicationId = appId;

                // The second instance started by a click acts on the argument, not the title.
                exitLink = new JumpListLink(
                    SingleInstanceApp.GetExecutablePath(),
                    "Log out of " + DorlaTor.SkinManagement.SkinManager.Default.AppNameShort)
                {
                    Arguments = CommandLineArguments.Signout,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    IconReference = new IconReference(SingleInstanceApp.GetExecutablePath(), 0)
                };

                quitLink = new JumpListLink(SingleInstanceApp.GetExecutablePath(), "Exit")
                {
                    Arguments = CommandLineArguments.Exit,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    IconReference = new IconReference(SingleInstanceApp.GetExecutablePath(), 0)
                };

                // Define jump lists for each page.
                pageTasks = new Dictionary<Type, JumpListTask[]>
                {
                    { typeof(DorlaTor.Views.MainPage), new JumpListTask[] { exitLink, quitLink } },
                    { typeof(DorlaTor.Views.SettingsPage), new JumpListTask[] { exitLink, quitLink } },
                };
            }
            catch (System.Exception ex)
            {
                logger.Warn(ex, "Failed to set AppId");
            }
        }

        /// <summary>
        /// Sets jump list items for provided page.
        /// </summary>
        public static void UpdateJumpList(Page page)
        {
            if (page == null || !TaskbarManager.IsPlatformSupported)
            {
                return;
            }

            // BeginInvoke queues the rebuild on the UI dispatcher, so the caller may be on any
            // thread and returns before the list changes.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    var jumplist = JumpList.CreateJumpList();

                    // User tasks are cleared and added again, so each update replaces the previous
                    // page's entries.
                    jumplist.ClearAllUserTasks();

                    JumpListTask[] tasks;
                    // A page type not in the table gets only the Exit link; if InitializeJumpLists
                    // never ran, the null table throws here and the failure is logged.
                    if (!pageTasks.TryGetValue(page.GetType(), out tasks))
                    {
                        tasks = new JumpListTask[] { quitLink };
                    }

                    jumplist.AddUserTasks(tasks);
                    jumplist.Refresh();
                }
                catch (System.Exception ex)
                {
                    logger.Warn(ex, "Failed to set jump lists for " + page.GetType().Name);
                }
            }));
        }

        static Dictionary<Type, JumpListTask[]> pageTasks;
        static JumpListLink quitLink;
        static JumpListLink exitLink;
    }
}
