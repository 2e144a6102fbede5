using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObroZa.Client.Maui.Helpers
{
	public static class NativeLibraryLoader
	{

		/// <summary>
		/// Names without a dot return Zero, which leaves the runtime's default probing in charge.
		/// Otherwise the assembly directory is tried first, then the application directory, then
		/// the caller's search path.
		/// </summary>
		public static nint CBVaultImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
		{
			bool success = false;
			IntPtr libraryHandle = IntPtr.Zero;

			// Only resolve library names that contain a dot.
			if (!libraryName.Contains("."))
				return IntPtr.Zero;

			// Try the assembly directory first
			success = NativeLibrary.TryLoad(libraryName, assembly, DllImportSearchPath.AssemblyDirectory, out libraryHandle);
			if (!success)
			{
				// Then try the application directory
				success = NativeLibrary.TryLoad(libraryName, assembly, DllImportSearchPath.ApplicationDirectory, out libraryHandle);
			}
			// If we successfully loaded the library, return the handle.
			if (success)
				return libraryHandle;
			// This last attempt uses the caller's searchPath and may be null.
			success = NativeLibrary.TryLoad(libraryName, assembly, searchPath, out libraryHandle);
			if (!success)
				return IntPtr.Zero;
			return libraryHandle;
		}
		/// <summary>
		/// The resolver applies only to P/Invokes declared in this assembly. SetDllImportResolver
		/// throws if it is called a second time for the same assembly.
		/// </summary>
		public static void RegisterResolver()
		{
			Assembly assembly = typeof(NativeLibraryLoader).Assembly;
			NativeLibrary.SetDllImportResolver(assembly, CBVaultImportResolver);
		}
	}
}
