using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
namespace InTheHand.Setup{
	class Setup{
		private static string thisfolder;
		[STAThread]
		static void Main(string[] args){
			if (args.Length == 0){
				DisplayHelp();
				return;
			}
			// The trailing backslash lets folder and file names be appended directly. It is set
			// only once arguments exist, before any command runs.
			thisfolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)+@"\";
			// An unknown first argument does nothing. Every command except /UnmanagedInstall reads
			// its value from the second argument.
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
			string devpath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions").GetValue("VS7InstallDir").ToString();
			string libPath = devpath+@"CompactFrameworkSDK\v1.0.5000\Windows CE";
			string[] Platforms = {"armv4", "arm", "mips", "sh3", "x86", "wce420x86"};
			foreach( string Platform in Platforms ){
				// Each platform name is both a subfolder beside this executable and a folder under
				// wce300 in the SDK.
				string[] files = Directory.GetFiles( thisfolder+Platform );
				foreach (string file in files){
					try{
						FileInfo fi = new FileInfo( file );
						// Without overwrite, a file already in the SDK makes Copy throw. The empty
						// catch leaves that file as it is and goes on with the rest.
						File.Copy(file, libPath+@"\wce300\"+Platform+@"\"+fi.Name);
					}
					catch{}
				}
			}
		}
		static private void AssemblyInstall(string AssemblyName){
			try{
				string devpath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions").GetValue("VS7InstallDir").ToString();
				string libsubpath = @"CompactFrameworkSDK\v1.0.5000\Windows CE\";
				string srcpath = thisfolder+AssemblyName;
				string destpath = devpath + libsubpath + AssemblyName;
				try{
					// Overwriting lets a reinstall replace earlier copies.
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
		static private void AssemblyUninstall(string assemblyName){
			string devpath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions").GetValue("VS7InstallDir").ToString();
			string libsubpath = @"CompactFrameworkSDK\v1.0.5000\Windows CE\";
			string destpath = devpath + libsubpath + assemblyName;
			try{
				// File.Delete does not throw for a missing file, so a repeated uninstall stays
				// quiet.
				File.Delete(destpath+".dll");
				File.Delete(destpath+".xml");
			}
			catch{}
		}
		static private void DeviceInstall(string IniFile){
			string path = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows CE Services").GetValue("InstalledDir").ToString();
			string subpath = @"\CEAppMgr.exe";
			try{
				// The ini path is passed unchanged, so a path with spaces must already be quoted.
				Process.Start(path + subpath,IniFile);
			}
			catch{}
		}
	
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
