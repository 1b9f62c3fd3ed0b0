/*
 * Runs the Setup program as a separate Mono process and checks what it prints and which files it
 * copies. The constructor copies the program, the library and its XML file into a new setup
 * folder, then runs desktop.sh to lay out a desktop folder that holds a registry. RunSetup points
 * the program at that registry through MONO_REGISTRY_PATH. Each test then reads the SDK folder
 * under that desktop to see what was installed or removed, and Dispose deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InTheHand.Tests
{
	/// <summary>
	/// Runs InTheHand.Setup.exe under Mono as its user does: installed in a folder of its own with the
	/// library beside it, against a stand-in desktop that stubs/desktop.sh lays out.
	/// </summary>
	public class SetupTests : IDisposable
	{
		private readonly string m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string m_setup;
		private readonly string m_sdk;

		public SetupTests()
		{
			string output = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
			m_setup = Path.Combine(m_root, "setup");
			// Install targets are checked under this folder, which desktop.sh has to create.
			m_sdk = Path.Combine(m_root, "desktop/VS2003/CompactFrameworkSDK/v1.0.5000/Windows CE");
			Directory.CreateDirectory(m_setup);
			foreach (string name in new string[] { "InTheHand.Setup.exe", "InTheHand.AdoceNet.dll", "InTheHand.AdoceNet.xml" })
			{
				File.Copy(Path.Combine(output, name), Path.Combine(m_setup, name));
			}
			// WaitForExit makes the layout complete before any test runs.
			Process.Start("bash", "\"" + Path.Combine(output, "desktop.sh") + "\" \"" + Path.Combine(m_root, "desktop") + "\"").WaitForExit();
		}

		public void Dispose()
		{
			Directory.Delete(m_root, true);
		}

		/// <summary>
		/// Starts the installed Setup program with the given arguments and registry, and returns what it printed.
		/// </summary>
		private string RunSetup(string arguments, string registry = "desktop/registry")
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(m_setup, "InTheHand.Setup.exe") + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// MONO_IOMAP=all lets Mono resolve paths whose case or separators differ from those on
			// disk.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			// Passing a folder the layout never made, as AssemblyInstallSaysWhatFailed does with
			// empty, leaves Setup with no registry entries to find.
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_root, registry);
			using (Process process = Process.Start(info))
			{
				// Output is read to the end before WaitForExit, so a full pipe buffer cannot block
				// the child process.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// A nonzero exit fails the test with the printed output as its message.
				Assert.True(process.ExitCode == 0, output);
				return output;
			}
		}

		[Fact]
		public void NoArgumentsPrintsHelp()
		{
			string output = RunSetup("");
			Assert.StartsWith("InTheHand.Setup v1.0", output);
			Assert.Contains("/DeviceInstall filename", output);
		}

		[Fact]
		public void InstallsAndUninstallsAnAssembly()
		{
			// A successful install prints nothing, and the copied library must match the installed
			// one byte for byte.
			Assert.Equal("", RunSetup("/AssemblyInstall InTheHand.AdoceNet"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(m_setup, "InTheHand.AdoceNet.dll")), File.ReadAllBytes(Path.Combine(m_sdk, "InTheHand.AdoceNet.dll")));
			Assert.True(File.Exists(Path.Combine(m_sdk, "InTheHand.AdoceNet.xml")));
			RunSetup("/AssemblyUninstall InTheHand.AdoceNet");
			Assert.False(File.Exists(Path.Combine(m_sdk, "InTheHand.AdoceNet.dll")));
			Assert.False(File.Exists(Path.Combine(m_sdk, "InTheHand.AdoceNet.xml")));
		}

		[Fact]
		public void AssemblyInstallSaysWhatFailed()
		{
			// Both failures are reported on standard output with a zero exit code, whether the
			// registry has no entry or the named assembly file is absent.
			Assert.Equal("Visual Studio 2003 Not Found\n", RunSetup("/AssemblyInstall InTheHand.AdoceNet", "empty"));
			Assert.StartsWith("File Copy Error", RunSetup("/AssemblyInstall Missing"));
		}

		[Fact]
		public void UnmanagedInstallCopiesEachCpuAndKeepsFilesThere()
		{
			// Each CPU folder gets a file naming its CPU, so the copied content shows which source
			// went where.
			foreach (string cpu in new string[] { "armv4", "arm", "mips", "sh3", "x86", "wce420x86" })
			{
				Directory.CreateDirectory(Path.Combine(m_setup, cpu));
				File.WriteAllText(Path.Combine(m_setup, cpu, "adocewrapper.dll"), "new " + cpu);
			}
			File.WriteAllText(Path.Combine(m_sdk, "wce300/mips/adocewrapper.dll"), "old");
			RunSetup("/UnmanagedInstall");
			Assert.Equal("new sh3", File.ReadAllText(Path.Combine(m_sdk, "wce300/sh3/adocewrapper.dll")));
			Assert.Equal("new wce420x86", File.ReadAllText(Path.Combine(m_sdk, "wce300/wce420x86/adocewrapper.dll")));
			// The mips file that was already present keeps its old content.
			Assert.Equal("old", File.ReadAllText(Path.Combine(m_sdk, "wce300/mips/adocewrapper.dll")));
		}

		[Fact]
		public void DeviceInstallStartsCEAppMgrWithTheIni()
		{
			string ini = Path.Combine(m_root, "InTheHand.AdoceNet.ini");
			// The ini names the component and two CAB files, and only arm.cab is created beside
			// it; CEAppMgr reports the missing one, yet Setup still exits 0.
			File.WriteAllText(ini, "[CEAppManager]\nVersion = 1.0\nComponent = AdoceNet\n\n[AdoceNet]\nDescription = InTheHand ADOCE .NET\nCabFiles = arm.cab,mips.cab\n");
			File.WriteAllText(Path.Combine(m_root, "arm.cab"), "");
			string output = RunSetup("/DeviceInstall " + ini);
			Assert.Contains("installing InTheHand ADOCE .NET (AdoceNet, version 1.0)", output);
			Assert.Contains("CAB file " + Path.Combine(m_root, "arm.cab"), output);
		}
	}
}
