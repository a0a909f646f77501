using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.Messages
{
	/// <summary>
	/// An error to show to the user: a title and a message.
	/// </summary>
	public class CustomErrorMessage : ErrorMessage
	{
		public string Message
		{
			get { return GetBody(); }
			set { SetBody(value); }
		}
	}

	/// <summary>
	/// A power broadcast the main window received (WM_POWERBROADCAST).
	/// </summary>
	public class PowerEventMessage : MessageBase
	{
		public PowerEventMessage(PowerEventCode code)
		{
			Code = code;
		}

		public PowerEventCode Code { get; }
	}

	/// <summary>
	/// Sent when the signed-in user's context (locations, main page view model) is ready.
	/// </summary>
	public class AppContextReadyMessage : MessageBase
	{
	}

	public class ShowWelcomeBaloonMessage : MessageBase
	{
	}

	/// <summary>
	/// A standard tray balloon; IconUri is an image path, as the app's images are named.
	/// </summary>
	public class ShowStandardBaloonMessage : MessageBase
	{
		public string Title { get; set; }

		public string Message { get; set; }

		public string IconUri { get; set; }
	}

	public class LocationsChangingMessage : MessageBase
	{
	}

	public class LocationsChangedMessage : MessageBase
	{
	}

	public class LocationsRefreshMessage : MessageBase
	{
	}

	public class SettingsChangedByUserMessage : MessageBase
	{
	}
}
