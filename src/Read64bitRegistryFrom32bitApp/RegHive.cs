using System;

namespace Read64bitRegistryFrom32bitApp
{
	public static class RegHive
	{   // Use new uint(), instead of UIntPtr.New(), on a 32bit-system 

		/// <summary>
		/// Predefined Win32 root key handles, passed to native registry functions.
		/// </summary>
		public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
		public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);

	}
}
