/*
 * Copies libraries into the Visual Studio 2003 smart device SDK folder, removes them, or starts
 * the ActiveSync application manager with an ini file. Main picks one action from the first
 * argument and passes on the second. It sets thisfolder before any action runs, and both install
 * actions read their source files from it. Each action looks up its target folder in a registry
 * key under HKEY_LOCAL_MACHINE and prints a message if the key is absent.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
namespace InTheHand.Setup{
	class Setup{
		/// <summary>
		/// This is the executable's folder with a trailing backslash, so names are appended
		/// straight to it.
		/// </summary>
		private static string thisfolder;
		[STAThread]
		static void Main(string[] args){
			if (args.Length == 0){
				DisplayHelp();
				return;
			}
			thisfolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)+@"\";
			// An unknown first argument does nothing. Every command except /UnmanagedInstall reads
			// its value from the second argument, and without one the help is printed.
			if (args.Length == 1 && (args[0] == @"/AssemblyInstall" || args[0] == @"/AssemblyUninstall" || args[0] == @"/DeviceInstall")){
				DisplayHelp();
				return;
			}
			switch (args[0]){
				case @"/AssemblyInstall":
					AssemblyInstall(args[1]);
					break;
				case @"/AssemblyUninstall":
					AssemblyUninstall(args[1]);
					break;
				case @"/DeviceInstall":
					DeviceInstall(args[1]);
					break;
				case @"/UnmanagedInstall":
					UnmanagedInstall();
					break;
			}
		}

		static private void UnmanagedInstall(){
			RegistryKey devkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions");
			if (devkey == null){
				Console.WriteLine("Visual Studio 2003 Not Found");
				return;
			}
			// Paths are joined to this value without a separator, so they are only correct if the
			// registry value ends in a backslash.
			string devpath = devkey.GetValue("VS7InstallDir").ToString();
			string libPath = devpath+@"CompactFrameworkSDK\v1.0.5000\Windows CE";
			// Each name is both a subfolder beside the executable and a folder under wce300; a
			// file from armv4 goes to wce300\armv4.
			string[] Platforms = {"armv4", "arm", "mips", "sh3", "x86", "wce420x86"};
			foreach( string Platform in Platforms ){
				string[] files = Directory.GetFiles( thisfolder+Platform );
				foreach (string file in files){
					try{
						FileInfo fi = new FileInfo( file );
						// Without overwrite, a file already in the SDK makes Copy throw. The catch
						// leaves that file as it is and goes on with the rest.
						File.Copy(file, libPath+@"\wce300\"+Platform+@"\"+fi.Name);
					}
					catch{
						// Any other failure, such as a missing platform folder, is reported.
						if (!File.Exists(libPath+@"\wce300\"+Platform+@"\"+Path.GetFileName(file))){
							Console.WriteLine("File Copy Error - Unable to install "+Path.GetFileName(file)+" to "+Platform+" folder");
						}
					}
				}
			}
		}
		/// <summary>
		/// AssemblyName has no extension; for Foo, Foo.dll and Foo.xml are copied with overwrite. A
		/// missing key makes GetValue throw, and the outer catch reports it.
		/// </summary>
		static private void AssemblyInstall(string AssemblyName){
			try{
				string devpath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions").GetValue("VS7InstallDir").ToString();
				string libsubpath = @"CompactFrameworkSDK\v1.0.5000\Windows CE\";
				string srcpath = thisfolder+AssemblyName;
				string destpath = devpath + libsubpath + AssemblyName;
				try{
					// If the dll copy fails, the xml copy is not attempted.
					File.Copy(srcpath+".dll", destpath+".dll", true);
					File.Copy(srcpath+".xml", destpath+".xml", true);
				}
				catch{
					Console.WriteLine("File Copy Error - Unable to install Library to CompactFrameworkSDK folder");
				}
			}
			catch{
				Console.WriteLine("Visual Studio 2003 Not Found");
			}
		}
		/// <summary>
		/// If deleting the dll throws, the xml stays, and the error is not reported.
		/// </summary>
		static private void AssemblyUninstall(string assemblyName){
			RegistryKey devkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions");
			if (devkey == null){
				Console.WriteLine("Visual Studio 2003 Not Found");
				return;
			}
			string devpath = devkey.GetValue("VS7InstallDir").ToString();
			string libsubpath = @"CompactFrameworkSDK\v1.0.5000\Windows CE\";
			string destpath = devpath + libsubpath + assemblyName;
			try{
				File.Delete(destpath+".dll");
				File.Delete(destpath+".xml");
			}
			catch{}
		}
		/// <summary>
		/// Starts CEAppMgr.exe with the ini path as its argument and does not wait for it to exit;
		/// a failure to start is ignored.
		/// </summary>
		static private void DeviceInstall(string IniFile){
			RegistryKey cekey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows CE Services");
			if (cekey == null){
				Console.WriteLine("ActiveSync Not Found");
				return;
			}
			string path = cekey.GetValue("InstalledDir").ToString();
			string subpath = @"\CEAppMgr.exe";
			try{
				Process.Start(path + subpath,IniFile);
			}
			catch{}
		}
	
		/// <summary>
		/// Only /DeviceInstall is described here.
		/// </summary>
		static void DisplayHelp(){
			Console.WriteLine("InTheHand.Setup v1.0");
			Console.WriteLine("");
			Console.WriteLine("Valid Arguments:");
			Console.WriteLine("");
			Console.WriteLine(" /DeviceInstall filename");
			Console.WriteLine("   filename  : Full Path to valid ini file");
			Console.WriteLine("      If the path contains spaces you should enclose it in \"quotes\" ");
		}
	}
	public enum CPU{
		arm,
		sh3,
		mips,
		x86
	};
}
