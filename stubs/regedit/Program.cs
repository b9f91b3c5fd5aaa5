// Stand-in for Windows' regedit.exe, which Linux lacks: "regedit /s file" imports the .reg file
// into Microsoft.Win32.Registry (Mono's registry here). It reads only what regURL writes:
// comments, [KEY], [-KEY], "name"="value", @="value" and "name"=-.
using Microsoft.Win32;
using System;
using System.IO;

namespace regedit
{
	static class Program
	{
		static void Main(string[] args)
		{
			RegistryKey key = null;

			foreach (string line in File.ReadAllLines(args[args.Length - 1]))
			{
				if (line.StartsWith("[-"))
				{
					string name;
					openRoot(line.Substring(2, line.Length - 3), out name).DeleteSubKeyTree(name, false);
				}
				else if (line.StartsWith("["))
				{
					string name;
					if (key != null)
					{
						key.Close();
					}
					key = openRoot(line.Substring(1, line.Length - 2), out name).CreateSubKey(name);
				}
				else if (line.StartsWith("@=") || line.StartsWith("\""))
				{
					int split = line.StartsWith("@=") ? 1 : line.IndexOf("\"=") + 1;
					string name = line.StartsWith("@=") ? "" : line.Substring(1, split - 2);
					string data = line.Substring(split + 1);

					if (data == "-")
					{
						key.DeleteValue(name, false);
						continue;
					}

					string value = "";
					for (int i = 1; i < data.Length - 1; i++)
					{
						if (data[i] == '\\')
						{
							i++;
						}
						value += data[i];
					}
					// Every value is stored as a string here, while regedit also imports dword:
					// and hex: data as other value types.
					key.SetValue(name, value);
				}
			}

			if (key != null)
			{
				key.Close();
			}
		}

		static RegistryKey openRoot(string path, out string name)
		{
			int split = path.IndexOf('\\');
			name = path.Substring(split + 1);

			switch (path.Substring(0, split))
			{
				case "HKEY_LOCAL_MACHINE":
					return Registry.LocalMachine;
				case "HKEY_CURRENT_USER":
					return Registry.CurrentUser;
				case "HKEY_CLASSES_ROOT":
					return Registry.ClassesRoot;
				default:
					throw new ArgumentException(path);
			}
		}
	}
}
