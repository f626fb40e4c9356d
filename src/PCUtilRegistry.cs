/*
 * Reads and writes int values under HKEY_CURRENT_USER. A read returns false and leaves Value as it
 * was when the subkey or value is missing or isn't an int. A write creates the subkey if needed
 * and stores a DWORD.
 */
using Microsoft.Win32;

namespace PodiumControl
{
	public static class PCUtilRegistry
	{
		public static bool GetRegistryValueCurrentUser(string SubKey, string Name, ref int Value)
		{
			using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(SubKey))
			{
				object Stored = (Key == null) ? null : Key.GetValue(Name);
				if (!(Stored is int))
					return (false);

				Value = (int)Stored;
				return (true);
			}
		}

		public static void SetRegistryValueCurrentUser(string SubKey, string Name, int Value)
		{
			using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(SubKey))
			{
				Key.SetValue(Name, Value, RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Goes through Set, so an existing value is overwritten.
		/// </summary>
		public static void CreateRegistryValueCurrentUser(string SubKey, string Name, int Value)
		{
			SetRegistryValueCurrentUser(SubKey, Name, Value);
		}
	}
}
