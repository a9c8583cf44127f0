/*
 * Runs the ifxnmpcfg tool end to end. Each test gets its own temporary folder, laid out by a bash
 * script, and runs the built executable under mono with the registry redirected into that folder.
 * It then reads the resulting machine.config files with XPath. ProviderTests reuses the static
 * helpers to register the factory in the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Prireria.Tests
{
	/// <summary>
	/// Runs the built ifxnmpcfg.exe under Mono, as the README's start command does, against a fresh
	/// stand-in Windows machine in a temporary folder. A shell sees an exit code's low byte.
	/// </summary>
	public sealed class IfxNmpCfgTests : IDisposable
	{
		/// <summary>
		/// 245, the value a shell sees when the tool exits with -11; the usage test expects it for
		/// every argument list that is refused.
		/// </summary>
		internal const int Usage = 256 - 11;
		/// <summary>
		/// Found once by climbing from the test binary's folder until a folder holds Prireria.slnx.
		/// </summary>
		internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder and never
		/// sees another test's machine.config.
		/// </summary>
		private readonly string windows = Path.Combine(Path.GetTempPath(), "prireria-" + Guid.NewGuid().ToString("N"));
		private readonly string csdk;
		private string output;

		public IfxNmpCfgTests()
		{
			LayOut(windows);
			csdk = Path.Combine(windows, "csdk");
			Directory.CreateDirectory(Path.Combine(csdk, "bin", "netf20"));
		}

		public void Dispose()
		{
			Directory.Delete(windows, true);
		}

		internal static void LayOut(string windows)
		{
			// Waits for the script to finish so that the folder is complete before the tool runs;
			// the script's exit code is not checked.
			Process.Start("bash", Path.Combine(Root, "stubs", "windows.sh") + " " + windows).WaitForExit();
		}

		private static string FindRoot(string folder)
		{
			// TrimEnd drops a trailing slash so that GetDirectoryName climbs one level:
			// "/repo/tests/" yields "/repo" rather than "/repo/tests".
			return File.Exists(Path.Combine(folder, "Prireria.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
		}

		internal static int IfxNmpCfg(string windows, string arguments, string prireriadir, out string output)
		{
			// the tests' own configuration, bin/<configuration>/net48
			string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
			string exe = Path.Combine(Root, "ifxnmpcfg", "bin", configuration, "net48", "ifxnmpcfg.exe");
			ProcessStartInfo start = new ProcessStartInfo("mono", exe + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			// Mono keeps its registry under MONO_REGISTRY_PATH, so the tool reads and writes the
			// registry inside the temporary folder instead of the user's.
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(windows, "registry");
			// Removed first so that an inherited PRIRERIADIR cannot let the case with no directory
			// succeed.
			start.EnvironmentVariables.Remove("PRIRERIADIR");
			if (prireriadir != null)
				start.EnvironmentVariables["PRIRERIADIR"] = prireriadir;
			using (Process process = Process.Start(start))
			{
				// Reads the output to its end before waiting, because a child that fills the pipe
				// would otherwise stall.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		private int IfxNmpCfg(string arguments, string prireriadir = null)
		{
			return IfxNmpCfg(windows, arguments, prireriadir, out output);
		}

		internal static string ConfigFile(string windows, string version)
		{
			return Path.Combine(windows, "Windows", "Microsoft.NET", "Framework", version, "CONFIG", "machine.config");
		}

		private string Config20
		{
			get
			{
				return ConfigFile(windows, "v2.0.50727");
			}
		}

		private string Config40
		{
			get
			{
				return ConfigFile(windows, "v4.0.30319");
			}
		}

		internal static string[] Values(string file, string xpath)
		{
			XmlDocument config = new XmlDocument();
			config.Load(file);
			return config.SelectNodes(xpath).Cast<XmlNode>().Select(node => node.Value).ToArray();
		}

		/// <summary>
		/// assemblyBinding sits in its own XML namespace, so these paths match it with
		/// local-name().
		/// </summary>
		private const string Blocks = "/configuration/runtime/*[local-name()='assemblyBinding']";
		private const string Identities = Blocks + "/*/*[local-name()='assemblyIdentity']/@name";
		internal const string Factories = "/configuration/system.data/DbProviderFactories/add/@invariant";

		[Fact]
		public void RegisterWritesEachBlockAndFactoryOnce()
		{
			// Registers twice and compares the whole text, proving that the second run adds no
			// block or factory again.
			Assert.Equal(0, IfxNmpCfg("-register -ifxpath " + csdk));
			string[] before = { File.ReadAllText(Config20), File.ReadAllText(Config40) };
			Assert.Equal(0, IfxNmpCfg("-register -ifxpath " + csdk));
			Assert.Equal(before, new[] { File.ReadAllText(Config20), File.ReadAllText(Config40) });

			Assert.Equal(new[] { "v2.0.50727", "" }, Values(Config20, Blocks + "/@appliesTo"));
			Assert.Equal(new[] { "IBM.Data.Prireria", "IBM.Data.Prireria.3.0.0", "IBM.Data.Prireria", "IBM.Data.Prireria.3.0.0" }, Values(Config20, Identities));
			Assert.Equal(new[] { "2.81.0.0", "3.0.0.2" }, Values(Config20, Blocks + "[1]/*[1]/*[local-name()='bindingRedirect']/@*"));
			string codeBase = csdk + "/bin/netf20/specific/IBM.Data.Prireria.3.0.0.dll";
			Assert.Equal(new[] { codeBase, codeBase }, Values(Config20, Blocks + "/*/*[local-name()='codeBase']/@href"));
			Assert.Equal(new[] { "System.Data.Odbc", "IBM.Data.Prireria" }, Values(Config20, Factories));
			Assert.Equal(new[] { "System.Data.Odbc", "IBM.Data.Prireria" }, Values(Config40, Factories));
			// The 4.0 config gets only the factory and no binding blocks.
			Assert.Empty(Values(Config40, Blocks));
		}

		[Fact]
		public void RegisterTakesPrireriaDirFromTheEnvironmentElseFails()
		{
			// The directory comes from PRIRERIADIR instead of -ifxpath, and -level 3.1.0 appears
			// in the file name.
			Assert.Equal(0, IfxNmpCfg("-register -level 3.1.0", csdk));
			Assert.Equal(csdk + "/bin/netf20/specific/IBM.Data.Prireria.3.1.0.dll", Values(Config20, Blocks + "[1]/*/*[local-name()='codeBase']/@href").Single());

			// no -ifxpath, no PRIRERIADIR, and no bin/netf20 two above the exe
			Assert.Equal(256 - 13, IfxNmpCfg("-register"));
		}

		[Fact]
		public void RegisterReplacesAdjacentFactoriesOfTheProvider()
		{
			string entry = "<add name=\"old\" invariant=\"IBM.Data.Prireria\" description=\"old\" type=\"old\" />";
			// Two old entries for the same invariant, side by side; after registering, only one
			// may remain.
			File.WriteAllText(Config40, File.ReadAllText(Config40).Replace("</DbProviderFactories>", entry + entry + "</DbProviderFactories>"));

			Assert.Equal(0, IfxNmpCfg("-register -ifxpath " + csdk));

			Assert.Equal(new[] { "System.Data.Odbc", "IBM.Data.Prireria" }, Values(Config40, Factories));
		}

		[Fact]
		public void UnregisterOneLevelKeepsTheOthers()
		{
			IfxNmpCfg("-register -level 3.0.0 -ifxpath " + csdk);
			IfxNmpCfg("-register -level 3.1.0 -ifxpath " + csdk);

			Assert.Equal(0, IfxNmpCfg("-unregister -level 3.0.0"));

			// Only the 3.1.0 identities stay, yet the factory entry leaves both configs together
			// with 3.0.0.
			Assert.Equal(new[] { "IBM.Data.Prireria", "IBM.Data.Prireria.3.1.0", "IBM.Data.Prireria", "IBM.Data.Prireria.3.1.0" }, Values(Config20, Identities));
			Assert.Equal(new[] { "System.Data.Odbc" }, Values(Config20, Factories));
			Assert.Equal(new[] { "System.Data.Odbc" }, Values(Config40, Factories));
		}

		[Fact]
		public void UnregisterAllRemovesEveryEntryAndEmptyBlock()
		{
			IfxNmpCfg("-register -level 3.0.0 -ifxpath " + csdk);
			IfxNmpCfg("-register -level 3.1.0 -ifxpath " + csdk);

			// "all" removes both levels, and a block left empty goes too, so no assemblyBinding
			// remains.
			Assert.Equal(0, IfxNmpCfg("-unregister -level all"));

			Assert.Empty(Values(Config20, Blocks));
			Assert.Equal(new[] { "System.Data.Odbc" }, Values(Config20, Factories));
			Assert.Equal(new[] { "System.Data.Odbc" }, Values(Config40, Factories));
		}

		[Fact]
		public void InfoShowsTheGacAndTheRegisteredFactory()
		{
			IfxNmpCfg("-register -ifxpath " + csdk);

			Assert.Equal(0, IfxNmpCfg("-info"));

			Assert.Contains("Directory: " + windows + "/Windows/Assembly/GAC_MSIL/IBM.Data.Prireria", output);
			Assert.Contains("type=\"IBM.Data.Prireria.IfxFactory, IBM.Data.Prireria, Version=3.0.0.2", output);
		}

		[Fact]
		public void UsageAndRefusedArgumentsChangeNothing()
		{
			string before = File.ReadAllText(Config20);
			foreach (string arguments in new[] { "-?", "-help", "-unknown", "-level", "-level 3.0", "-register -level all" })
			{
				Assert.Equal(Usage, IfxNmpCfg(arguments));
				Assert.Contains("ifxnmpcfg [options]", output);
			}
			// A -ifxpath folder that does not exist ends in 241, and -nosave succeeds without
			// writing; after all these runs the file must still match its earlier text.
			Assert.Equal(256 - 15, IfxNmpCfg("-register -ifxpath " + Path.Combine(windows, "missing")));
			Assert.Equal(0, IfxNmpCfg("-register -nosave -ifxpath " + csdk));
			Assert.Equal(before, File.ReadAllText(Config20));
		}

		[Fact]
		public void LogfileSilentAndVerboseChooseWhereTheLogGoes()
		{
			string log = Path.Combine(windows, "ifxnmpcfg.log");

			// -silent keeps stdout empty while the log still goes to the -logfile path.
			Assert.Equal(0, IfxNmpCfg("-register -silent -logfile " + log + " -ifxpath " + csdk));
			Assert.Equal("", output);
			Assert.Contains("Saving " + Config20, File.ReadAllText(log));

			Assert.Equal(0, IfxNmpCfg("-register -ifxpath " + csdk));
			Assert.Equal("Program completed successfully", output.Trim());

			Assert.Equal(0, IfxNmpCfg("-register -v -ifxpath " + csdk));
			Assert.Contains("Saving " + Config20, output);
		}
	}
}
