// Stand-in for ActiveSync's CEAppMgr.exe, not the program itself: reads the ini file that
// InTheHand.Setup hands it ([CEAppManager] with Version and Component, then the component's section
// with Description and CabFiles) and prints what it would install on the device.
using System;
using System.Collections;
using System.IO;

class CEAppMgr
{
	static int Main(string[] args)
	{
		string ini = args.Length > 0 ? args[0].Trim('"') : "";
		if (!File.Exists(ini))
		{
			Console.WriteLine("CEAppMgr: ini file not found: " + ini);
			return 1;
		}
		// Each section's keys and values, by the section's name in any case.
		Hashtable sections = new Hashtable(StringComparer.OrdinalIgnoreCase);
		Hashtable section = null;
		foreach (string line in File.ReadAllLines(ini))
		{
			string text = line.Trim();
			if (text.StartsWith("[") && text.EndsWith("]"))
			{
				section = new Hashtable(StringComparer.OrdinalIgnoreCase);
				sections[text.Substring(1, text.Length - 2)] = section;
			}
			else if (section != null && text.IndexOf('=') > 0)
			{
				section[text.Substring(0, text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1).Trim();
			}
		}
		Hashtable manager = (Hashtable)sections["CEAppManager"];
		Hashtable component = manager == null ? null : (Hashtable)sections[(string)manager["Component"]];
		if (component == null)
		{
			Console.WriteLine("CEAppMgr: no [CEAppManager] Component section in " + ini);
			return 1;
		}
		Console.WriteLine("CEAppMgr: installing " + component["Description"] + " (" + manager["Component"] + ", version " + manager["Version"] + ") on the device");
		int missing = 0;
		foreach (string cab in ((string)component["CabFiles"] ?? "").Split(','))
		{
			string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ini)), cab.Trim());
			if (File.Exists(path))
			{
				Console.WriteLine("CEAppMgr: CAB file " + path);
			}
			else
			{
				Console.WriteLine("CEAppMgr: CAB file not found: " + path);
				missing++;
			}
		}
		return missing == 0 ? 0 : 1;
	}
}
