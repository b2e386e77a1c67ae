using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Read64bitRegistryFrom32bitApp
{
	/// <summary>
	/// Reads registry values from the 64-bit view, so a 32-bit process sees what 64-bit processes see.
	/// </summary>
	public static class RegistryWOW6432
	{
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
		static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int samDesired, out UIntPtr phkResult);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
		static extern int RegQueryValueEx(UIntPtr hKey, string valueName, IntPtr reserved, out uint type, StringBuilder data, ref uint dataSize);

		[DllImport("advapi32.dll")]
		static extern int RegCloseKey(UIntPtr hKey);

		/// <summary>
		/// Returns the value as a string; throws when the key or value cannot be read.
		/// </summary>
		public static string GetRegKey64(UIntPtr hive, string keyName, string valueName)
		{
			UIntPtr key;
			int error = RegOpenKeyEx(hive, keyName, 0, (int)(RegSAM.QueryValue | RegSAM.WOW64_64Key), out key);
			if (error != 0)
				throw new System.ComponentModel.Win32Exception(error);
			try
			{
				uint type;
				uint size = 1024;
				StringBuilder data = new StringBuilder((int)size);
				error = RegQueryValueEx(key, valueName, IntPtr.Zero, out type, data, ref size);
				if (error != 0)
					throw new System.ComponentModel.Win32Exception(error);
				return data.ToString();
			}
			finally
			{
				RegCloseKey(key);
			}
		}
	}
}
