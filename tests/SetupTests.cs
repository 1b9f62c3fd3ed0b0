using System.Diagnostics;
using System.IO;
using Xunit;

namespace InTheHand.Tests
{
	/// <summary>
	/// Runs InTheHand.Setup.exe under Mono as its user does and checks what it prints.
	/// </summary>
	public class SetupTests
	{
		/// <summary>
		/// Starts the Setup program with the given arguments and returns what it printed.
		/// </summary>
		internal static string RunSetup(string arguments)
		{
			string exe = Path.Combine(Path.GetDirectoryName(typeof(SetupTests).Assembly.Location), "InTheHand.Setup.exe");
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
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
	}
}
