/*
 * Checks each Click2Call job end to end. A test launches the executable through run, which also
 * dismisses any OK message box with xdotool. It then inspects the registry through read, inside
 * assertRegistered or assertRemoved. The constructor wipes the registry before every test, so each
 * test starts with nothing registered. The .reg jobs get the regedit stub first on PATH, and the
 * last test runs without it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Click2Call.Tests
{
	// Each test starts the built Click2Call.exe with mono as its users do, on a registry of the
	// test run's own: HOME (HKCU) is set by the test project, MONO_REGISTRY_PATH (HKLM, HKCR) here.
	public class JobTests
	{
		/// <summary>
		/// Five directory levels above the test output folder; the executable and the stub folder
		/// are both found from here.
		/// </summary>
		static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		static readonly string exe = Path.Combine(root, "src/Click2Call/bin/Debug/net48/Click2Call.exe");
		static readonly string registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
		/// <summary>
		/// The .reg job tests assert that this file is gone afterwards, so a leftover file fails
		/// them.
		/// </summary>
		static readonly string regFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\ClickToCall.reg";
		/// <summary>
		/// Ends in a backslash so that a protocol name such as tel can be appended directly.
		/// </summary>
		const string userChoice = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\";

		/// <summary>
		/// Set once before any test, and inherited by every mono child, so the tests and the
		/// program share one registry folder.
		/// </summary>
		static JobTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
		}

		/// <summary>
		/// xUnit builds a new instance for each test, so this reset runs before every test.
		/// Deleting the folder clears HKLM and HKCR. HKCU lives under HOME, so its two protocol
		/// keys are deleted one by one; false keeps a missing key from throwing.
		/// </summary>
		public JobTests()
		{
			if (Directory.Exists(registry))
			{
				Directory.Delete(registry, true);
			}
			Registry.CurrentUser.DeleteSubKeyTree(userChoice + "tel", false);
			Registry.CurrentUser.DeleteSubKeyTree(userChoice + "callto", false);
		}

		// Starts Click2Call.exe with the argument and presses Return on each message box it shows.
		static bool run(string argument, bool regedit = true)
		{
			// An empty argument leaves only the quoted path, which selects the default
			// registration.
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + argument);
			psi.UseShellExecute = false;
			if (regedit)
			{
				// Unix PATH order puts the stub ahead of any other regedit.
				psi.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs/regedit") + ":" + psi.EnvironmentVariables["PATH"];
			}

			bool shown = false;
			Process proc = Process.Start(psi);
			// Polls at most 120 times at 500 ms, about 60 seconds in all. On each pass where the
			// process is still running, it looks for a window titled exactly OK and presses Return
			// on it.
			for (int i = 0; i < 120 && !proc.WaitForExit(500); i++)
			{
				if (xdotool("search --name ^OK$"))
				{
					shown = xdotool("key Return");
				}
			}
			// A process still running after the loop fails here; error paths must still exit with
			// 0.
			Assert.True(proc.HasExited);
			Assert.Equal(0, proc.ExitCode);
			return shown;
		}

		static bool xdotool(string arguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo("xdotool", arguments);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			Process proc = Process.Start(psi);
			proc.WaitForExit();
			// xdotool search exits non-zero when no window matches, so this reports whether an OK
			// box was found.
			return proc.ExitCode == 0;
		}

		static object read(RegistryKey hive, string path, string name)
		{
			using (RegistryKey key = hive.OpenSubKey(path))
			{
				// Gives null both for a missing key and, through GetValue, for a missing value.
				return key == null ? null : key.GetValue(name);
			}
		}

		static void assertRegistered()
		{
			// The third argument makes the comparison ignore case.
			Assert.Equal(@"SOFTWARE\Clients\TRiNG\ClickToCall\Capabilities", (string)read(Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", "ClickToCall"), true);
			Assert.Equal("Superfast, Click to Call", read(Registry.LocalMachine, @"SOFTWARE\Clients\TRiNG\ClickToCall\Capabilities", "ApplicationDescription"));
			foreach (string protocol in new[] { "tel", "callto" })
			{
				Assert.Equal(@"TRiNG\ClickToCall", read(Registry.LocalMachine, @"SOFTWARE\Clients\TRiNG\ClickToCall\Capabilities\UrlAssociations", protocol));
				Assert.Equal(@"TRiNG\ClickToCall", read(Registry.CurrentUser, userChoice + protocol + @"\UserChoice", "ProgId"));
			}
			Assert.Equal("", read(Registry.ClassesRoot, @"TRiNG\ClickToCall", "URL Protocol"));
			// The quoted path of the tested executable followed by a quoted %1.
			Assert.Equal("\"" + exe + "\" \"%1\"", read(Registry.ClassesRoot, @"TRiNG\ClickToCall\shell\open\command", ""));
		}

		static void assertRemoved()
		{
			Assert.Null(read(Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", "ClickToCall"));
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\TRiNG\ClickToCall"));
			Assert.Null(Registry.ClassesRoot.OpenSubKey(@"TRiNG\ClickToCall"));
			// Accepts a ProgId that is either absent or left empty.
			Assert.True(string.IsNullOrEmpty((string)read(Registry.CurrentUser, userChoice + @"tel\UserChoice", "ProgId")));
			Assert.True(string.IsNullOrEmpty((string)read(Registry.CurrentUser, userChoice + @"callto\UserChoice", "ProgId")));
		}

		[Fact]
		public void registerPutsStaleCommandRight()
		{
			run("");
			assertRegistered();

			// Puts other.exe in the command, so the second run must restore the tested
			// executable's path for assertRegistered to pass.
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"TRiNG\ClickToCall\shell\open\command"))
			{
				key.SetValue("", "\"other.exe\" \"%1\"");
			}
			run("");
			assertRegistered();
		}

		[Fact]
		public void removeDeletesRegistration()
		{
			run("");
			run("/remove");
			assertRemoved();
		}

		[Fact]
		public void removeWithNothingRegistered()
		{
			// Removing with nothing registered must still exit with 0.
			run("/remove");
			assertRemoved();
		}

		[Fact]
		public void regFileRegistersThroughRegedit()
		{
			// run returns true only if an OK box was dismissed, so the .reg jobs must show one.
			Assert.True(run("/regfile"));
			assertRegistered();
			Assert.False(File.Exists(regFile));
		}

		[Fact]
		public void delRegFileRemovesThroughRegedit()
		{
			run("");
			Assert.True(run("/delregfile"));
			assertRemoved();
			Assert.False(File.Exists(regFile));
		}

		[Fact]
		public void regFileWithoutRegeditShowsErrorAndChangesNothing()
		{
			// Without the stub on PATH, the import cannot run, so a box still appears but nothing
			// is registered.
			Assert.True(run("/regfile", false));
			assertRemoved();
			Assert.False(File.Exists(regFile));
		}
	}
}
