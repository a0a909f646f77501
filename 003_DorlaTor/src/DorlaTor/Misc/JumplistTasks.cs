/*
 * Manages the Windows taskbar jump list. Init returns early when the taskbar API is unsupported;
 * otherwise it sets the application id and builds two link tasks that start the executable with
 * sign-out or exit arguments, and maps MainPage to both. RecreateJumpList rebuilds the list on the
 * WPF UI thread for a given page, using that page's mapped tasks or only Quit for unmapped pages.
 * Init must run first, since only Init fills the lookup table. Errors in either step are logged
 * and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Taskbar;
using NLog;
using DorlaTor.SkinManagement;
using DorlaTor.Views;

namespace DorlaTor.Misc
{
    public static class JumplistTasks
    {
        private static Dictionary<Type, JumpListTask[]> TasksByPage;

        private static JumpListLink Quit;
        private static JumpListLink SignOut;

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Init(string appId)
        {
            if (!TaskbarManager.IsPlatformSupported)
            {
                return;
            }

            try
            {
                TaskbarManager.Instance.ApplicationId = appId;

                // Both links point at the running executable with icon index 0, and each passes
                // its own command-line argument.
                SignOut = new JumpListLink(DorlaTorApp.ExePath, "Sign Out")
                {
                    Arguments = CmdArgs.SignOut,
                    WorkingDirectory = DorlaTorApp.ExeDir,
                    IconReference = new IconReference(DorlaTorApp.ExePath, 0)
                };

                Quit = new JumpListLink(
                    DorlaTorApp.ExePath,
                    $"Quit {SkinManager.Default.AppDispNameShort}")
                {
                    Arguments = CmdArgs.Exit,
                    WorkingDirectory = DorlaTorApp.ExeDir,
                    IconReference = new IconReference(DorlaTorApp.ExePath, 0)
                };

                TasksByPage = new Dictionary<Type, JumpListTask[]>
                {
                    {typeof(MainPage), new JumpListTask[] {SignOut, Quit}}
                };
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Unexpected exception while initiating jumplists.");
            }
        }

        public static void RecreateJumpList(Page page)
        {
            if (page == null || !TaskbarManager.IsPlatformSupported) return;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Each call clears the existing user tasks, then adds and refreshes them, so
                    // the list reflects the page passed most recently.
                    var jumpList = JumpList.CreateJumpList();
                    jumpList.ClearAllUserTasks();
                    // The lookup uses the exact page type, so a subclass of MainPage gets only
                    // Quit; if Init never filled the table, this throws and the catch below only
                    // logs it.
                    if (!TasksByPage.TryGetValue(page.GetType(), out JumpListTask[] tasks))
                    {
                        tasks = new[] {Quit};
                    }
                    jumpList.AddUserTasks(tasks);
                    jumpList.Refresh();
                }
                catch (Exception e)
                {
                    Logger.Warn(
                        e,
                        "Unexpected exception while trying to recreate " +
                        $"jumplist for the page {page.GetType().Name}");
                }
            }));
        }
    }
}
