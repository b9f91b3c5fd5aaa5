/*
 * Registers this program's entry assembly with Windows as the handler for tel and callto links,
 * and removes that registration, in two ways. The direct path, writeVariables and removeVariables,
 * edits keys through Microsoft.Win32.Registry and creates or deletes only what its checks find
 * missing or present. The file path builds a .reg script with writeRegFile or writeDelRegFile,
 * imports it elevated through regedit with openRegFile, and removes it with delRegFile. These
 * three share only the rule for where the file lives, so a file must be written before it is
 * opened or deleted. Both paths touch the same five places: the RegisteredApplications value,
 * Clients\TRiNG\ClickToCall, the tel and callto UserChoice keys, and the TRiNG\ClickToCall class.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;


namespace Click2Call
{
	class regURL
	{

		public regURL()
		{
		}

		/// <summary>
		/// Each block checks that its value or key exists before deleting it, so the method can run
		/// on a machine with no registration without DeleteValue or DeleteSubKeyTree failing on a
		/// missing target; the LocalMachine and ClassesRoot deletes need an elevated process.
		/// </summary>
		public void removeVariables()
		{
			if (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications", "ClickToCall", null) != null)
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RegisteredApplications", true);	
				key.DeleteValue("ClickToCall");
				key.Close();
			}	

			if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall", true) != null)
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\TRiNG", true);
				key.DeleteSubKeyTree("ClickToCall");
				key.Close();		
			}	

			// The ProgId is cleared only while it still names TRiNG\ClickToCall, so a choice the
			// user has since given to another program is kept; the value is set to an empty string
			// rather than deleted.
			if ((Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\tel\UserChoice", "ProgId", null) as string) == "TRiNG\\ClickToCall")
			{
				RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\tel\UserChoice");
				key.SetValue("ProgId", "");
				key.Close();
			}

			if ((Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\callto\UserChoice", "ProgId", null) as string) == "TRiNG\\ClickToCall")
			{
				RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\callto\UserChoice");
				key.SetValue("ProgId", "");
				key.Close();
			}

			// DeleteSubKeyTree with true throws when the subkey is absent, which is why the
			// existence check comes first.
			if (Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"TRiNG\ClickToCall", true) != null)
			{
				RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"TRiNG", true);
				key.DeleteSubKeyTree(@"ClickToCall", true);
				key.Close();
			}
		}

		/// <summary>
		/// Builds the undo script in regedit syntax, where "name"=- deletes a value and a [-key]
		/// header deletes that key with all its subkeys. Unlike removeVariables, it deletes both
		/// ProgId values no matter which program they name.
		/// </summary>
		public void writeDelRegFile(string regFile)
		{
			string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			string RegFileContents = "Windows Registry Editor Version 5.00" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_LOCAL_MACHINE\\SOFTWARE\\RegisteredApplications]" + Environment.NewLine;
			RegFileContents += "\"ClickToCall\"=-" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[-HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\TRiNG\\ClickToCall]" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\tel\\UserChoice]" + Environment.NewLine;
			RegFileContents += "\"ProgId\"=-" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\callto\\UserChoice]" + Environment.NewLine;
			RegFileContents += "\"ProgId\"=-" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[-HKEY_CLASSES_ROOT\\TRiNG\\ClickToCall]" + Environment.NewLine;
			RegFileContents += Environment.NewLine;

			// regFile is a bare file name joined to the user profile folder with a backslash;
			// openRegFile and delRegFile rebuild the same path from the same name.
			System.IO.File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\" + regFile, RegFileContents);

			Console.WriteLine(path);
		}

		/// <summary>
		/// Builds a registration script holding the same keys and values as writeVariables, written
		/// to the user profile folder for openRegFile to import.
		/// </summary>
		public void writeRegFile(string regFile)
		{

			string exe = Assembly.GetEntryAssembly().Location;
			string RegFileContents = "Windows Registry Editor Version 5.00" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += ";RegisteredApplications" + Environment.NewLine;
			RegFileContents += ";----------------------" + Environment.NewLine;
			RegFileContents += "[HKEY_LOCAL_MACHINE\\SOFTWARE\\RegisteredApplications]" + Environment.NewLine;
			RegFileContents += "\"ClickToCall\"=\"Software\\\\Clients\\\\TRiNG\\\\ClickToCall\\\\Capabilities\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += ";Clients Key (The path mentioned for ClickToCall in RegisterdApplications key)" + Environment.NewLine;
			RegFileContents += ";------------------------------------------------------------------------" + Environment.NewLine;
			RegFileContents += "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\TRiNG\\ClickToCall]" + Environment.NewLine;
			RegFileContents += "@=\"TRiNG\\\\ClickToCall\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\TRiNG\\ClickToCall\\Capabilities]" + Environment.NewLine;
			RegFileContents += "\"ApplicationDescription\"=\"Superfast, Click to Call\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\TRiNG\\ClickToCall\\Capabilities\\UrlAssociations]" + Environment.NewLine;
			RegFileContents += "\"tel\"=\"TRiNG\\\\ClickToCall\"" + Environment.NewLine;
			RegFileContents += "\"callto\"=\"TRiNG\\\\ClickToCall\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			// A key header with no values under it still makes regedit create the key, so the tel
			// parent exists before its UserChoice subkey is filled.
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\tel]" + Environment.NewLine;
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\tel\\UserChoice]" + Environment.NewLine;
			RegFileContents += "\"ProgId\"=\"TRiNG\\\\ClickToCall\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\callto]" + Environment.NewLine;
			RegFileContents += "[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\callto\\UserChoice]" + Environment.NewLine;
			RegFileContents += "\"ProgId\"=\"TRiNG\\\\ClickToCall\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += ";Then create handlers for ClickToCall as referenced above" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += ";ClickToCall Protocol Handler" + Environment.NewLine;
			RegFileContents += ";---------------------" + Environment.NewLine;
			RegFileContents += "[HKEY_CLASSES_ROOT\\TRiNG\\ClickToCall]" + Environment.NewLine;
			RegFileContents += "@=\"ClickToCall Handler\"" + Environment.NewLine;
			// The empty "URL Protocol" value is what marks this class key to Windows as a URL
			// protocol handler.
			RegFileContents += "\"URL Protocol\"=\"\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;
			RegFileContents += "[HKEY_CLASSES_ROOT\\TRiNG\\ClickToCall\\shell\\open\\command]" + Environment.NewLine;

			// In .reg strings a backslash must be doubled. For example, C:\Apps\Click2Call.exe
			// becomes C:\\Apps\\Click2Call.exe.
			string escapedExe = exe.Replace("\\", "\\\\");

			Console.Write(escapedExe);

			// With that example path, this writes @="\"C:\\Apps\\Click2Call.exe\" \"%1\"", which
			// regedit stores as "C:\Apps\Click2Call.exe" "%1". The quotes keep paths with spaces
			// whole, and %1 receives the clicked tel or callto URL.
			RegFileContents += "@=\"\\\"" + escapedExe + "\\\" \\\"%1\\\"\"" + Environment.NewLine;
			RegFileContents += Environment.NewLine;

			System.IO.File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\" + regFile, RegFileContents);
		}

		public void delRegFile(string filename)
		{
			// File.Delete does not throw when the file is already gone, so calling this twice is
			// harmless.
			System.IO.File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\" + filename);
		}

		public void openRegFile(string file)
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\" + file;

			try
			{
				System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();

				psi.FileName = "regedit.exe";
				// The /s switch imports without a confirmation prompt, and the path is quoted so a
				// profile folder with spaces works.
				psi.Arguments = "/s \"" + path + "\"";
				psi.UseShellExecute = true;
				// The runas verb with UseShellExecute asks UAC for elevation, which the script's
				// LocalMachine and ClassesRoot writes need. If the user declines, Process.Start
				// throws and the catch shows the error.
				psi.Verb = "runas";

				Process proc = System.Diagnostics.Process.Start(psi);
				// The method waits for regedit to finish, so the confirmation message appears only
				// after the import has run.
				proc.WaitForExit();

				MessageBox.Show("Gegevens aangepast in register.");
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "  " + ex.InnerException);
			}
		}

		/// <summary>
		/// Registers the handler directly through the registry API. Each block writes only when its
		/// check finds the target absent or different, so repeated calls leave matching entries as
		/// they are.
		/// </summary>
		public void writeVariables()
		{
			string protocol = "ClickToCall";

			string exe = Assembly.GetEntryAssembly().Location;

			if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications", "ClickToCall", null) == null)
			{
				RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\RegisteredApplications");
				key.SetValue("ClickToCall", "SOFTWARE\\Clients\\TRiNG\\ClickToCall\\Capabilities");
				key.Close();
			}

			// The whole Clients subtree is created only when the ClickToCall key is absent. If
			// that key already exists, its Capabilities values are not revisited.
			if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall", false) == null)
			{
				RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall");
				key.SetValue("", "ClickToCall");
				key.Close();

				key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall\Capabilities");
				if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TRiNG\Clients\ClickToCall\Capabilities", "ApplicationDescription", null) == null)
				{
					key.SetValue("ApplicationDescription", "Superfast, Click to Call");
				}

				key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall\Capabilities\UrlAssociations");
				key.SetValue("", "TRiNG\\ClickToCall");
				key.SetValue("tel", "TRiNG\\ClickToCall");
				key.SetValue("callto", "TRiNG\\ClickToCall");
				key.Close();
			}


			if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\tel\UserChoice", "ProgId", null) != protocol)
			{
				RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\tel\UserChoice");
				key.SetValue("ProgId", "TRiNG\\ClickToCall");
				key.Close();
			}

			if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\callto\UserChoice", "ProgId", null) != protocol)
			{
				RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\callto\UserChoice");
				key.SetValue("ProgId", "TRiNG\\ClickToCall");
				key.Close();
			}

			// The class key and its open command are created together only when the class is
			// missing. An existing class has its command checked by the block below instead.
			if (Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"TRiNG\ClickToCall", false) == null)
			{
				RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"TRiNG\ClickToCall");
				key.SetValue("", "ClickToCall Handler");
				key.SetValue("URL Protocol", "");
				key.Close();

				key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"TRiNG\ClickToCall\shell\open\command");
				key.SetValue("", "\"" + exe + "\" \"%1\"");
				key.Close();
			}

			//-----------------------------------------
			// controleren registervalues
			//-----------------------------------------
			string command = (string)Registry.GetValue(@"HKEY_CLASSES_ROOT\TRiNG\ClickToCall\shell\open\command", "", null);

			// Repairs a stale command. For example, if the program has moved, the stored command
			// still names the old path and no longer matches, so it is overwritten with the
			// current path. A missing default value (null) is left alone.
			if ((command != null) && (command != "\"" + exe + "\" \"%1\""))
			{
				RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"TRiNG\ClickToCall\shell\open\command");
				key.SetValue("", "\"" + exe + "\" \"%1\"");
				key.Close();
			}
		}

	}
}
