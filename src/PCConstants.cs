/*
 * Names the log file paths, the app version string, the logging level bits and the registry
 * location of the saved level. The tests add the two file paths to the PUBLIC folder path and look
 * for the version, with a space on each side, in the log. Each LOG_LEVEL value is a single
 * distinct bit, so levels combine with OR into a mask.
 */
namespace PodiumControl
{
	public static class FILE
	{
		public const string APP_VERSION    = "1.0.0";
		public const string FOLDER_LOGFILE = "\\PodiumControl\\Log";
		public const string LOGFILE        = FOLDER_LOGFILE + "\\PodiumControl.log";
	}

	/// <summary>
	/// Tests check that ERROR alone is the level saved at the first start.
	/// </summary>
	public static class LOG_LEVEL
	{
		public const int ERROR                     = 0x0001;
		public const int THREAD_DEVICE_WHEEL       = 0x0002;
		public const int THREAD_GAME_TELEMETRY     = 0x0004;
		public const int THREAD_GAME_DETECTOR      = 0x0008;
		public const int THREAD_NET_GAME_TELEMETRY = 0x0010;
		public const int THREAD_NET_LISTENER       = 0x0020;
		public const int THREAD_NET_RECEIVER       = 0x0040;
		public const int THREAD_NET_TRANSMITTER    = 0x0080;
		public const int CLIENT_CONNECTION_MANAGER = 0x0100;
		public const int UI_LISTBOX_GAMES          = 0x0200;
		public const int XML                       = 0x0400;
		public const int INFO                      = 0x0800;
	}

	/// <summary>
	/// The saved mask is stored under this subkey of HKEY_CURRENT_USER, as the value named by
	/// LOGLEVELKEY.
	/// </summary>
	public static class REGISTRY
	{
		public const string LOGLEVELKEY = "LogLevel";

		public static class SUBKEY
		{
			public const string WELMENIA = "Software\\Welmenia\\PodiumControl";
		}
	}
}
