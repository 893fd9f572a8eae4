/*
 * Registers a resolve handler that supplies RemoteCore.Viewer.Native from the x64 or x86 DLL
 * beside the executing assembly, and only for failed loads after Initialize runs.
 */
using System;
using System.IO;
using System.Reflection;

public static class ModuleInitializer
{
	public static void Initialize()
	{
		AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
	}

	private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
	{
		AssemblyName an = new AssemblyName(args.Name);
		if (an.Name == "RemoteCore.Viewer.Native")
		{
			// An 8-byte pointer means a 64-bit process, so x64 is chosen; otherwise x86.
			bool is64 = IntPtr.Size == 8;
			string assemblyName = "RemoteCore.Viewer.Native" + (is64 ? ".x64.dll" : ".x86.dll");
			return Assembly.LoadFile(Path.Combine(AssemblyDirectory, assemblyName));
		}
		return null;
	}

	private static string AssemblyDirectory
	{
		get
		{
			// CodeBase is an escaped URI, so its path is unescaped before the directory is taken.
			UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
			return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
		}
	}
}
