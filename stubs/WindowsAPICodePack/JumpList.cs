// Stand-in for the jump-list part of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Shell
// and .Taskbar; not served by any registry). Only the members the client calls; the tasks are
// handed on to WPF's own System.Windows.Shell.JumpList of the running application.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace Microsoft.WindowsAPICodePack.Shell
{
	/// <summary>
	/// An icon in a file, by the file's path and the icon's index in it.
	/// </summary>
	public struct IconReference
	{
		public IconReference(string moduleName, int resourceId)
		{
			ModuleName = moduleName;
			ResourceId = resourceId;
		}

		public string ModuleName { get; set; }

		public int ResourceId { get; set; }
	}
}

namespace Microsoft.WindowsAPICodePack.Taskbar
{
	using Microsoft.WindowsAPICodePack.Shell;

	public class TaskbarManager
	{
		private static readonly Lazy<TaskbarManager> instance = new Lazy<TaskbarManager>(() => new TaskbarManager());

		private string applicationId;

		public static TaskbarManager Instance => instance.Value;

		/// <summary>
		/// Jump lists exist from Windows 7 (6.1) on.
		/// </summary>
		public static bool IsPlatformSupported =>
			Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1);

		/// <summary>
		/// The process's application user model id, which groups its taskbar button and jump list.
		/// </summary>
		public string ApplicationId
		{
			get => applicationId;
			set
			{
				Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(value));
				applicationId = value;
			}
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
	}

	public abstract class JumpListTask
	{
		internal abstract System.Windows.Shell.JumpItem ToJumpItem();
	}

	/// <summary>
	/// A task that starts a program with arguments.
	/// </summary>
	public class JumpListLink : JumpListTask
	{
		public JumpListLink(string pathValue, string titleValue)
		{
			Path = pathValue;
			Title = titleValue;
		}

		public string Path { get; set; }

		public string Title { get; set; }

		public string Arguments { get; set; }

		public string WorkingDirectory { get; set; }

		public IconReference IconReference { get; set; }

		internal override System.Windows.Shell.JumpItem ToJumpItem() => new System.Windows.Shell.JumpTask
		{
			ApplicationPath = Path,
			Title = Title,
			Arguments = Arguments,
			WorkingDirectory = WorkingDirectory,
			IconResourcePath = IconReference.ModuleName,
			IconResourceIndex = IconReference.ResourceId
		};
	}

	/// <summary>
	/// The user tasks of the running application's jump list; Refresh applies them.
	/// </summary>
	public class JumpList
	{
		private readonly List<JumpListTask> userTasks = new List<JumpListTask>();

		private JumpList()
		{
		}

		public static JumpList CreateJumpList() => new JumpList();

		public void ClearAllUserTasks() => userTasks.Clear();

		public void AddUserTasks(params JumpListTask[] tasks) => userTasks.AddRange(tasks);

		public void Refresh()
		{
			var jumpList = new System.Windows.Shell.JumpList();
			foreach (var task in userTasks)
			{
				jumpList.JumpItems.Add(task.ToJumpItem());
			}

			System.Windows.Shell.JumpList.SetJumpList(Application.Current, jumpList);
			jumpList.Apply();
		}
	}
}
