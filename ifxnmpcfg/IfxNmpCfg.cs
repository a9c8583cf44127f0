/*
 * Registers or unregisters a .NET data provider in the machine.config files of the installed .NET
 * Framework versions, or lists its current setup. Main hides runtime shim dialogs and calls Run.
 * Run parses the command line, logs the environment, finds Framework config files through the
 * registry and, when registering, resolves the install directory. It then edits the 2.0 and 4.0
 * machine.config files or prints what is configured. The XML helpers add elements only when they
 * are missing and remove matches with restart-on-removal loops. Most failures end the process
 * through ProgramExit with an EXITRC code, so a helper that hits an error never returns to its
 * caller.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A single instance holds all state for one run: flags from the command line, cached Framework
	/// paths and the optional log writer. The attribute tells the runtime to skip the
	/// unmanaged-code permission stack walk on the P/Invoke calls this class makes, such as
	/// SetEnvironmentVariable.
	/// </summary>
	[SuppressUnmanagedCodeSecurity()]
	public sealed class IfxNmpCfg
	{
		// configuration-agnostic members below
		bool _bRegister           = true;     // register by default
		/// <summary>
		/// Because this starts true, Log writes nothing to the console unless -v[erbose] or -info
		/// sets it to false. The log file, when one is open, still gets every message.
		/// </summary>
		bool _bSilent             = true;     // don't display informative msgs by default
		/// <summary>
		/// Set only by -silent. When false, ProgramExit prints the exit code and message, Run
		/// prints the completion line, and Run puts the caller's COMPLUS_NoGuiFromShim value back
		/// right after parsing arguments.
		/// </summary>
		bool _bSilentSpecifiedExplictly = false; // can be used to display non-error msgs
		/// <summary>
		/// Set by -info, which also turns off registration. Run then calls DisplayInfo instead of
		/// editing any config file.
		/// </summary>
		bool _bDisplayInfo        = false;    // don't display configuration info by default
		/// <summary>
		/// Cleared by -nosave. ProcessConfigFile still makes and logs every change in memory but
		/// skips writing the file.
		/// </summary>
		bool _bSave               = true;     // save changes to machine.config by default
		/// <summary>
		/// Becomes true only when -unregister is combined with a level starting with "all". Removal
		/// then matches every identity or factory invariant that starts with PROVIDER_NAME, not
		/// only the exact level.
		/// </summary>
		bool _bUninstallAll       = false;    // only uninstall current provider, not all Prireria providers

		/// <summary>
		/// Install directory, filled either by ProcessArgs from -ifxpath (registration only, and
		/// only when the directory exists) or by GetPRIRERIADIR. It is the root of the codeBase
		/// paths written into machine.config.
		/// </summary>
		string _PRIRERIADIR   = string.Empty;  // directory to set
		/// <summary>
		/// Provider level such as "3.0.0". ProcessArgs defaults it to "3.0.0" and checks that it
		/// has exactly two dots unless it starts with "all" or "none".
		/// </summary>
		string _FPLevel   = string.Empty;  // client driver level
		
		// cached off - no need to discover more than once per run
		string _FWInstallRoot     = string.Empty; // location of directory
		/// <summary>
		/// Filled by AnalyzeMachine when the registry lists v1.1 and its machine.config exists. Run
		/// logs it and DisplayInfo reads it, but Run edits only the 2.0 and 4.0 files.
		/// </summary>
		string _FW11ConfigFile    = string.Empty; // location of machine.config
		string _FW20ConfigFile    = string.Empty; // location of machine.config
		string _FW40ConfigFile    = string.Empty; // location of machine.config
		string _FWInstallRoot6432    = string.Empty; // location of directory, on x64 systems
		string _FW20ConfigFile6432   = string.Empty; // location of machine.config, on x64 systems
		string _FW40ConfigFile6432   = string.Empty; // location of machine.config, on x64 systems

		/// <summary>
		/// Opened by ProcessArgs when -logfile is given, with AutoFlush on. ProgramExit flushes and
		/// closes it. Messages logged before it is opened go only to the console.
		/// </summary>
		StreamWriter _LogWriter;

		/// <summary>
		/// Win32 call that changes an environment variable of this process only. Passing a null
		/// value removes the variable.
		/// </summary>
		[DllImport("Kernel32.dll")]
		public static extern int SetEnvironmentVariable(string name, string value);
		
		/// <summary>
		/// Holds the caller's COMPLUS_NoGuiFromShim value so it can be restored. Main replaces the
		/// initial "0" with the value read at startup, which is null when the variable was not set.
		/// </summary>
		static string _NOGUIFROMSHIM = "0";

		/// <summary>
		/// Entry point. An exception that escapes Run is printed and the process exits with
		/// EXIT_UNKNOWN_ERROR. Paths that call ProgramExit end the process inside Run and never
		/// come back here.
		/// </summary>
		[STAThread]
		static void Main(string[] rgArgs)
		{
			IfxNmpCfg _this = null;
			try 
			{

				_this = new IfxNmpCfg();

				// The value is read before this process sets it to "1", so the restore after Run
				// writes back what the caller had.
				_NOGUIFROMSHIM = _this.GetEnvironmentVariable("COMPLUS_NoGuiFromShim");

				// Set before Run so the runtime shim shows no GUI dialogs while arguments are
				// parsed and files are touched. A ProgramExit during Run leaves this process with
				// "1", so the restore after Run is skipped on that path.
				SetEnvVariable("COMPLUS_NoGuiFromShim","1");
			 
				_this.Run(rgArgs);
				
				// Restoring a null value removes the variable, so a caller that never set it gets
				// an environment without it again.
				SetEnvVariable("COMPLUS_NoGuiFromShim", _NOGUIFROMSHIM);

			}
			catch(Exception e) 
			{
				Console.WriteLine(e);
				System.Environment.Exit((int)EXITRC.EXIT_UNKNOWN_ERROR);
			}
		}
		
		public IfxNmpCfg() {}

		/// <summary>
		/// Drives one run. Arguments first, then AnalyzeMachine, then the install directory, then
		/// either the config edits or DisplayInfo. The 2.0 file goes before the 4.0 file, and each
		/// ProcessConfigFile call loads, edits and saves its own file on its own.
		/// </summary>
		void Run(string[] rgArgs)
		{
			this.ProcessArgs(rgArgs);

		 // Without -silent the shim setting goes back to the caller's value as soon as parsing is
		 // done, so any dialogs for the rest of the run behave as the caller had them.
		 if (_bSilentSpecifiedExplictly == false) 
		{
		 SetEnvVariable("COMPLUS_NoGuiFromShim",_NOGUIFROMSHIM);
		}


			// These lines reach the console only in verbose or info mode, but they always go to
			// the log file when one is open.
			Assembly assm = Assembly.GetExecutingAssembly();		
			Log(assm.FullName);
			Log(assm.CodeBase);
			Log("Environment: " + Environment.Version);
			Log("CLR Dir    : " + IfxNmpCfg.GetFrameworkDirectory());
			Log("UserName   : " + Environment.UserName);
			Log("UserDomain : " + Environment.UserDomainName);
			Log("Machine    : " + Environment.MachineName);
			Log("OSVersion  : " + Environment.OSVersion);
			Log("CurrentDir : " + Environment.CurrentDirectory);
			Log("CommandLine: " + Environment.CommandLine);
			Log("UserInteractive : " + Environment.UserInteractive);
			Log("Runtime Dir: " + System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory());
			Log("Runtime Ver: " + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion());
			Log("_bRegister  : " + _bRegister);
			Log("_bSilentSpecifiedExplictly : " + _bSilentSpecifiedExplictly);
			Log("_FPLevel    : " + _FPLevel);
			Log("_bUninstallAll : " + _bUninstallAll);

			
			// Must run before GetPRIRERIADIR and ProcessConfigFile, because it fills
			// _FWInstallRoot and the config file paths they use. An empty path means that
			// Framework version is skipped.
			this.AnalyzeMachine();
			
			// The install directory is needed only for the codeBase paths written during
			// registration. Unregistering and -info skip the search, so they never exit because no
			// directory was found.
			if (_bRegister) 
			{
				GetPRIRERIADIR();
				Log("_PRIRERIADIR  : " + _PRIRERIADIR);
			}

			Log("Framework 1.1 config file : " + _FW11ConfigFile);
			Log("Framework 2.0 config file : " + _FW20ConfigFile);
			
			if (_bDisplayInfo == false) 
			{
				// An empty path means the registry did not list that version or its machine.config
				// file was missing. In that case the file is left alone.
				if (_FW20ConfigFile != string.Empty)
				{
					ProcessConfigFile(_FW20ConfigFile, _PRIRERIADIR, _FPLevel, _bRegister,2);
				}

				if (_FW40ConfigFile != string.Empty)
				{
					ProcessConfigFile(_FW40ConfigFile, _PRIRERIADIR, _FPLevel, _bRegister,4);
				}
			} 
			else
			{
				DisplayInfo();
			}
			// Reached only when nothing called ProgramExit, because that method ends the process.
			if (_bSilentSpecifiedExplictly == false )
			{
				// indicate success
				Console.WriteLine("Program completed successfully");
			}
		}

		/// <summary>
		/// Prints the provider folders in the global assembly cache and the runtime and
		/// DbProviderFactories sections of the 1.1 and 2.0 machine.config files. An exception here
		/// is logged and the method returns without exiting, except where ProgramExit is called
		/// directly.
		/// </summary>
		void DisplayInfo()
		{
			Log("_______________________________________________________");
			Log("DisplayInfo()");
			Log("_______________________________________________________");
			try 
			{
				char slash = Path.DirectorySeparatorChar;
				string dotnetroot = GetEnvironmentVariable("SYSTEMROOT");
				if (dotnetroot == null || dotnetroot == string.Empty)
				{
					Log("Environment variable SYSTEMROOT not set");
					if (_FWInstallRoot != string.Empty)
					{
						// Falls back to the Windows directory derived from the Framework install
						// root by cutting just before "Microsoft" and dropping the separator.
						// Example: "C:\WINDOWS\Microsoft.NET\Framework\" has "Microsoft" at index
						// 11, so Substring(0, 10) gives "C:\WINDOWS".
						dotnetroot = _FWInstallRoot.Substring(0, _FWInstallRoot.IndexOf("Microsoft") -1 );
						if (Directory.Exists(dotnetroot) == false)
						{
							Log("Windir of " + dotnetroot + " does not exist");
							ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
						}
					}
				}

				String assemblyDir ;
				String tmpAssemblyDir ;
				String assemblyPolicyDir;
				String assemblyMsilDir;
				String assemblyAcfgDir;
				
				// Builds the cache folder paths by hand under <windows>\Assembly: the provider and
				// two policy folders, split between GAC and GAC_MSIL.
				tmpAssemblyDir =  dotnetroot + slash + "Assembly" + slash;
				assemblyDir = tmpAssemblyDir + "GAC" + slash + IFXNMPCFGConstants.PROVIDER_NAME;
				assemblyPolicyDir = tmpAssemblyDir + "GAC" + slash + "policy.8.1.IBM.data.Prireria";
				assemblyMsilDir = tmpAssemblyDir + "GAC_MSIL" + slash + IFXNMPCFGConstants.PROVIDER_NAME;
				assemblyAcfgDir = tmpAssemblyDir + "GAC_MSIL" + slash + "policy.9.1.IBM.data.Prireria";

				DisplayDirectory( assemblyDir) ;
				DisplayDirectory( assemblyPolicyDir);
				DisplayDirectory( assemblyMsilDir);
				DisplayDirectory( assemblyAcfgDir);

				// For 1.1 only the runtime children are listed, because DbProviderFactories is
				// checked only for the 2.0 file.
				if (_FW11ConfigFile != string.Empty)
				{
					Log("");
					Log("Examiningg - " + _FW11ConfigFile);
					String node = "/configuration/runtime/*";
					XmlDocument configDoc = LoadMachineConfig(_FW11ConfigFile);
					XmlNodeList machineConfigNodes = configDoc.SelectNodes(node);
					foreach (XmlNode mcn in machineConfigNodes)
					{
						// The true flag makes Log print the XML one tag per line.
						Log(mcn.OuterXml,true);
					}
				}

				if (_FW20ConfigFile != string.Empty)
				{
					Log("");
					Log("Examing - " + _FW20ConfigFile);
					String node = "/configuration/runtime/*";
					XmlDocument configDoc = LoadMachineConfig(_FW20ConfigFile);
					XmlNodeList machineConfigNodes = configDoc.SelectNodes(node);
					foreach (XmlNode mcn in machineConfigNodes)
					{
						Log(mcn.OuterXml,true);
					}

					Log("Checking Provider Factory Support: ");
					String nodeFactory = "/configuration/system.data/DbProviderFactories/*";
					XmlNodeList factoryNodes = configDoc.SelectNodes(nodeFactory);
					foreach (XmlNode fn in factoryNodes)
					{
						Log(fn.OuterXml, true);
					}
				}



			}
			catch (Exception e) 
			{
				Log(e.ToString());
			}
		}

		/// <summary>
		/// Walks a folder tree depth-first and logs each file's full path, then goes into each
		/// subfolder. A folder that does not exist produces no output at all.
		/// </summary>
		void DisplayDirectory(String dir)
		{
			if ( Directory.Exists(dir))
			{
				Log("Directory: " + dir);


				DirectoryInfo dirInfo = new DirectoryInfo(dir);
				if (dirInfo.Exists ) 
				{
					FileInfo[] files = dirInfo.GetFiles();
					foreach (FileInfo file in files )
					{
						Log(file.FullName); 
					}
					
					DirectoryInfo[] subdirs = dirInfo.GetDirectories();
					foreach (DirectoryInfo subdir in subdirs)
					{
						DisplayDirectory(subdir.FullName); 
					}

				}
			}
		}


		/// <summary>
		/// Reads HKLM\SOFTWARE\MICROSOFT\.NETFRAMEWORK to find the install root, then checks the
		/// policy key of each version (v1.1, v2.0, v4.0). For each version that has a key, it
		/// builds &lt;root&gt;v&lt;version&gt;\CONFIG\machine.config and stores the path only if
		/// that file exists. When the base key is missing, it returns with every path still empty,
		/// and Run then edits nothing.
		/// </summary>
		void AnalyzeMachine()
		{
			string baseSubKey = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK";
			string subkey11 = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v1.1";
			string subkey20 = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v2.0";
			string subkey40 = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v4.0";

			RegistryKey rootKey = Registry.LocalMachine;
			RegistryKey subKey = null;

			// find out if the Framework is installed at all
			subKey = RegistryOpenSubKey(rootKey, baseSubKey);
			if (subKey != null)
			{
				// The install root is kept only when the folder it names exists. Otherwise
				// _FWInstallRoot stays empty, and the config paths below start with "v" and are
				// checked relative to the current directory.
				string installRoot = RegistryGetValue(subKey, "InstallRoot");
				DirectoryInfo dirInfo = new DirectoryInfo(installRoot);
				if (dirInfo.Exists) 
				{
					this._FWInstallRoot = installRoot;

					// Adds a trailing separator so the later concatenation gives "<root>\v2.0..."
					// rather than "<root>v2.0...". Example: "C:\WINDOWS\Microsoft.NET\Framework"
					// becomes "C:\WINDOWS\Microsoft.NET\Framework\".
					string lastChar = _FWInstallRoot.Trim();
					char slash = Path.DirectorySeparatorChar;
					if (lastChar.EndsWith(slash.ToString()) == false)
						_FWInstallRoot += Path.DirectorySeparatorChar;
				}
			}
			else
			{
				// Not Found!
				return;
			}

			// If root found, then look for each Framework version
			// to see what the user has installed
			//
			subKey = RegistryOpenSubKey(rootKey, subkey11);
			if (subKey != null)
			{
				Log("Registry says Framework v1.1 is installed");
				string cfg = _FWInstallRoot + "v" + IFXNMPCFGConstants.FW11_VERSION + Path.DirectorySeparatorChar + "CONFIG" + Path.DirectorySeparatorChar + "machine.config";
				if (File.Exists(cfg))
				{
					this._FW11ConfigFile = cfg;
				}
				else
				{
					Log("File does not exist: " + cfg);
				}
			}
			subKey = RegistryOpenSubKey(rootKey, subkey20);
			if (subKey != null)
			{
				Log("Registry says Framework v2.0 is installed");
				string cfg = _FWInstallRoot + "v" + IFXNMPCFGConstants.FW20_VERSION + Path.DirectorySeparatorChar + "CONFIG" + Path.DirectorySeparatorChar + "machine.config";

				// When LocalTesting is set, the registry-derived path is replaced by a local tree.
				// The tree has a 32bit or 64bit branch chosen by pointer size, and IntPtr.Size is
				// 8 in a 64-bit process.
				if (LocalTesting != null)
				{
				 
					cfg =  LocalTesting + "\\32bit\\v2.0.50727" + "\\CONFIG\\machine.config";
					if (System.IntPtr.Size == 8) 
					{
						cfg =  LocalTesting + "\\64bit\\v2.0.50727" + "\\CONFIG\\machine.config";
					
					}
					
				}	
				if (File.Exists(cfg))
				{
					this._FW20ConfigFile = cfg;
				}
				else
				{
					Log("File does not exist: " + cfg);
				}

			}

			// Same steps for 4.0, whose local test tree uses a "Config" folder instead of
			// "CONFIG".
			subKey = RegistryOpenSubKey(rootKey, subkey40);
			if (subKey != null)
			{
				Log("Registry says Framework v4.0 is installed");
				string cfg = _FWInstallRoot + "v" + IFXNMPCFGConstants.FW40_VERSION + Path.DirectorySeparatorChar + "CONFIG" + Path.DirectorySeparatorChar + "machine.config";

				if (LocalTesting != null)
				{
					cfg =  LocalTesting + "\\32bit\\v4.0.30319" + "\\Config\\machine.config";
					if (System.IntPtr.Size == 8) 
					{
						cfg =  LocalTesting + "\\64bit\\v4.0.30319" + "\\Config\\machine.config";
					}
				}	
				
				if (File.Exists(cfg))
				{
					this._FW40ConfigFile = cfg;
				}
				else
				{
					Log("File does not exist: " + cfg);
				}
			}
		}

		/// <summary>
		/// Returns null when the subkey does not exist, which is how AnalyzeMachine tells that a
		/// Framework version is absent. Permission and other errors end the process with a registry
		/// exit code instead of returning.
		/// </summary>
		RegistryKey RegistryOpenSubKey(RegistryKey rootkey, string subkey)
		{
			RegistryKey key = null;
			try
			{
				key = rootkey.OpenSubKey(subkey);
			}
			catch (SecurityException se)
			{
				Log(se.ToString());
				ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
			}
			catch (Exception e)
			{
				Log(e.ToString());
				ProgramExit(EXITRC.REGISTRY_UNABLE_TO_OPEN_SUBKEY);
			}
			return key;
		}
		/// <summary>
		/// Returns string.Empty when the key is null. Otherwise it returns the value cast to
		/// string, so a missing value comes back as null. Any error ends the process.
		/// </summary>
		string RegistryGetValue(RegistryKey key, string value)
		{
			string result = string.Empty;

			if (key != null)
			{
				try
				{
					result = (string)key.GetValue(value);
				}
				catch (SecurityException se)
				{
					Log(se.ToString());
					ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
				}
				catch (Exception e)
				{
					Log(e.ToString());
					ProgramExit(EXITRC.REGISTRY_UNABLE_TO_GET_VALUE);
				}
			}
			return result;
		}

		/// <summary>
		/// Static wrapper so Main can call the Win32 function before an instance has done any work.
		/// The return code is ignored.
		/// </summary>
		static void SetEnvVariable(string name, string value) 
		{
			SetEnvironmentVariable(name, value);
		}
		
		/// <summary>
		/// Deletes the provider and policy folders straight from the GAC and GAC_MSIL trees instead
		/// of going through an assembly cache API. The result is logged as a summary, and only an
		/// exception while building the paths ends the process.
		/// </summary>
		void RemoveProviderFromGAC()
		{
			Log("_______________________________________________________");
			Log("RemoveProviderFromGAC()");
			Log("_______________________________________________________");
			try 
			{
				// Let's figure out directories
				char slash = Path.DirectorySeparatorChar;
				string sysdir = GetEnvironmentVariable("SYSTEMROOT");
				if (sysdir == null || sysdir == string.Empty)
				{
					Log("Environment variable SYSTEMROOT not set");
					if (_FWInstallRoot != string.Empty)
					{
						// Same Windows-directory fallback as in DisplayInfo, taking the text
						// before "Microsoft" in the install root.
						sysdir = _FWInstallRoot.Substring(0, _FWInstallRoot.IndexOf("Microsoft") -1 );
						if (Directory.Exists(sysdir) == false)
						{
							Log("Windir of " + sysdir + " does not exist");
							ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
						}
					}
				}

				String assemblyDir ;
				String tmpAssemblyDir ;
				String assemblyAcfgDir;
				String assemblyPolicyDir;
				
				tmpAssemblyDir =  sysdir + slash + "Assembly" + slash;
				assemblyDir = tmpAssemblyDir + "GAC" + slash + IFXNMPCFGConstants.PROVIDER_NAME;
				assemblyAcfgDir = tmpAssemblyDir + "GAC" + slash + "policy.9.1.IBM.data.Prireria";


				assemblyPolicyDir = tmpAssemblyDir + "GAC" + slash + "policy.8.1.IBM.data.Prireria";
				
				// Each call reports true on failure. Folders that do not exist count as success,
				// so the summary warns only about real delete errors.
				bool fail0 = removeDirectory(assemblyDir);
				bool fail1 = removeDirectory(assemblyPolicyDir);
				bool fail2 = removeDirectory(assemblyAcfgDir);

				assemblyDir = tmpAssemblyDir + "GAC_MSIL" + slash + IFXNMPCFGConstants.PROVIDER_NAME;
				assemblyAcfgDir = tmpAssemblyDir + "GAC_MSIL" + slash + "policy.9.1.IBM.data.Prireria";

				bool fail3 = removeDirectory(assemblyDir);
				bool fail4 = removeDirectory(assemblyAcfgDir);
								
				if (fail0 || fail1 || fail2 || fail3 || fail4 )
				{
					Log("There were warnings or errors removing provider from GAC");
				} 
				else
				{
					Log("Provider successfully removed from GAC");
				}
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC);
			}
		}

		/// <summary>
		/// Tries two deletes and returns true if either one threw. The second, through
		/// DirectoryInfo, runs only when the folder is still there after the first, so a folder
		/// that Directory.Delete removed is not reported twice.
		/// </summary>
		bool removeDirectory(string szDir)
		{
			bool fail = false;

			try 
			{
				Log("Directory.Delete " + szDir);
				if (Directory.Exists(szDir))
					Directory.Delete(szDir, true);
			}
			catch (Exception e) 
			{
				fail = true;
				Log(e.ToString());
			}
			try 
			{
				DirectoryInfo di = new DirectoryInfo(szDir);
                if (di.Exists)
                {
                    Log("Removing directory - " + szDir);
                    di.Delete(true);
                }
			} 
			catch (Exception e) 
			{
				fail = true;
				Log(e.ToString());
			}

			return fail;

		}


		/// ProcessConfigFile()
		///
		/// passed in:
		///		prireriadir (to locate the client's dlls)
		///		provLevel (to know which dlls we need to bind to)
		///		bRegister (whether to register or unregister)
		///		config file
		/// 
		/// Will check for existence of a bunch of XML bits
		/// and add them if required.
		///
		void ProcessConfigFile(string configFile, string prireriadir, string provLevel, bool bRegister, int iFWVersion)
		{
			// The entry point for editing one machine.config file. It loads the file, applies the
			// edits for iFWVersion, and saves the file back to the same path when saving is
			// enabled. The file is written once, after all edits are made in memory.
			Log("_______________________________________________________");
			Log("ProcessConfigFile");
			Log("   configFile = " + configFile);
			Log("   prireriadir    = " + prireriadir);
			Log("   provLevel  = " + provLevel);
			Log("   bRegister  = " + bRegister);
			Log("   iFWVersion = " + iFWVersion);
			Log("_______________________________________________________");
			// An empty path does nothing. The file is not loaded or saved.
			if (configFile == null || configFile == string.Empty)
			{
				return;
			}
			
			XmlDocument configDoc = this.LoadMachineConfig(configFile);
			// Binding policy (dependentAssembly entries) is edited only for the 2.0 file. The 4.0
			// file gets only the DbProviderFactories entry.
			if (iFWVersion == 2)
			{
				if (bRegister)
				{
					// Add dependentAssembly Elements (i.e, version policy)
					AddProviderToMachineConfig(configDoc, prireriadir, provLevel, iFWVersion);
				}
				else
				{
					// Remove dependentAssembly Elements
					RemoveProviderFromMachineConfig(configDoc, provLevel);					
				}
			}
			
			if (iFWVersion == 2)
			{
				// Add or Remove ProviderFactory Support
				SupportFactoryInMachineConfig_Fw20(configDoc, provLevel, bRegister);	
			}
			if (iFWVersion == 4 ) 
			{
				// For 4.0 the generic 4.0 version constant is passed where a level is expected.
				// That method only logs this argument and builds the factory type from its own
				// constants.
				SupportFactoryInMachineConfig_Fw40(configDoc, IFXNMPCFGConstants.PROVIDERV9_GENERIC40, bRegister);	
			}
			
			// Save it back where we got it
			if (_bSave)
			{
				Log("Saving " + configFile);
				try 
				{
					// The file is overwritten in place. A failure here ends the process before the
					// next Framework file is processed.
					configDoc.Save(configFile);
				}
				catch (Exception e) 
				{
					Log(e.ToString());
					ProgramExit(EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG);
				}
			}
		}
		/// <summary>
		/// Makes every assemblyBinding under &lt;runtime&gt; carry a generic-provider
		/// dependentAssembly and a level-specific one, updating existing entries or creating new
		/// ones. Then, if no "v2.0" binding or no binding with empty appliesTo was seen, it appends
		/// a new binding of that kind that holds both entries. Each add step checks for an existing
		/// match first, so running register again changes nothing new.
		/// </summary>
		void AddProviderToMachineConfig(XmlDocument configDoc, string prireriadir, string provLevel, int iFWVersion)
		{
			char slash = Path.DirectorySeparatorChar;
			String provSpecificIdentityName  = BuildProviderSpecificIdentityName(provLevel);
			// The 1.1 codeBase points to bin\netf11\specific and the 2.0 one to
			// bin\netf20\specific, both under PRIRERIADIR. Example:
			// "C:\CSDK\bin\netf20\specific\IBM.Data.Prireria.3.0.0.dll".
			String provSpecificDLLName = prireriadir + slash + "bin" + slash + IFXNMPCFGConstants.VER11_DIR + slash + IFXNMPCFGConstants.PROVIDER_SPECIFIC_DIR + slash + BuildProviderSpecificDLLName(provLevel);
			String provSpecificCodebase = prireriadir + slash + "bin" + slash + IFXNMPCFGConstants.VER20_DIR + slash + IFXNMPCFGConstants.PROVIDER_SPECIFIC_DIR + slash + BuildProviderSpecificDLLName(provLevel);
			String provSpecificVersion11 = BuildProviderSpecificVersion11(provLevel);
			String provSpecificVersion20 = BuildProviderSpecificVersion20(provLevel);

			//  Locate <configuration>
			XmlElement root = configDoc.DocumentElement;

			Log("The document root element is " + root.Name);

			/*  Locate <runtime>  */
			//  Create if it does not exist
			XmlElement runtimeElement = null;
			// Finds the first child element named runtime, ignoring case and surrounding spaces.
			// If there is none, an empty one is appended to the root.
			XmlNodeList runtimeChildren = root.ChildNodes;
			for (int irc = 0; irc < runtimeChildren.Count; irc++)
			{
				XmlElement e = runtimeChildren[irc] as XmlElement;
				
				if (e != null)
				{
					Log("Root child element: " + e.Name);
					if (e.Name.Trim().ToLower() == "runtime")  // Make case insensitive just in case
					{
						runtimeElement = e;
						break;
					}
				}
			}
			if (runtimeElement == null)
			{
				Log("Unable to locate runtime element. Creating one.");
				runtimeElement = configDoc.CreateElement("runtime");
				root.AppendChild(runtimeElement);
			}
			
			// These record whether a binding with empty appliesTo and one whose appliesTo starts
			// with "v2.0" already exist. They decide which new bindings are appended after the
			// loop.
			bool LegacyDefault = false;
			bool CSDK20Default = false;

			// For each assemblyBinding element under <runtime>,
			// check if our IBM.Data.Prireria binding exists. 
			// Add it if it does not already exist
			XmlNodeList runtimeNodes = runtimeElement.ChildNodes;
			for (int iDepAssemb = 0; iDepAssemb < runtimeNodes.Count; iDepAssemb++)
			{
				// Reset for each binding. True means the generic entry in this binding also gets
				// the 1.1-to-2.0 bindingRedirect.
				bool bRedirect_11_20 = false;
				XmlElement assemblyBindingElement = runtimeNodes[iDepAssemb] as XmlElement;               
				// Only elements whose local name is assemblyBinding are handled. Comments, text
				// and other runtime children are skipped.
				if (assemblyBindingElement != null && assemblyBindingElement.LocalName.Trim().ToLower() == "assemblybinding")
				{
					
					// Check appliesTo
					string xmlns = GetAttributeNonCaseSensitive(assemblyBindingElement, "xmlns");
					string appliesTo = GetAttributeNonCaseSensitive(assemblyBindingElement, "appliesTo");

					Log("Found assemblyBinding xmlns=" + xmlns + " appliesTo=" + appliesTo);

					// A "v1.1" binding sets neither flag and gets no redirect. Any other appliesTo
					// value that is not empty and does not start with "v2.0" is logged as
					// unrecognized but still gets entries below.
					if (appliesTo.StartsWith("v1.1") == false)
					{
						if (appliesTo.StartsWith("v2.0")) 
						{
							bRedirect_11_20 = true;

							CSDK20Default = true;
						}
						else if (appliesTo == (string.Empty)) 
						{	// Found default element that applies to any version of Framework
							// From ProcessConfigFile iFWVersion is 2 here, so a binding with empty
							// appliesTo always gets the redirect.
							if (iFWVersion != 1) 
							{
								bRedirect_11_20 = true;
							}
							LegacyDefault = true;
						}
						else 
						{
							Log("Warning: Unrecognized assemblyBinding appliesTo="+appliesTo);
						}
					}
					
					// Create dependentAssembly element
					// Determine if we have an existing dependentAssembly to modify?
					XmlNodeList dependentAssemblyList = assemblyBindingElement.ChildNodes;
					int daCount = 0;
					// daCount counts every child node, including comments and text. The loop below
					// skips nodes that are not elements.
					if (dependentAssemblyList != null && dependentAssemblyList.Count == 0)
					{
						daCount = 0;
						Log("There are no dependentAssembly.");
					}
					else
					{
						daCount = dependentAssemblyList.Count;
						Log("There are " + daCount + " existing dependentAssembly nodes");
					}
					// Track separately whether the generic entry and the level-specific entry were
					// found in this binding, so only the missing one is created.
					bool bDepNodeFound = false;
					bool bGenericDepNodeFound = false;
					for (int iac = 0; iac < daCount; iac++)
					{
						XmlElement dependentAssemblyElement = dependentAssemblyList[iac] as XmlElement;
						if (dependentAssemblyElement != null)
						{
							string depAssemblyName = GetDependentAssemblyIdentity(dependentAssemblyElement);
							// Names are compared ignoring case. An existing entry is completed in
							// place: missing identity, redirect or codeBase children are added,
							// and an existing codeBase for the same version gets its href updated.
							if (string.Compare(depAssemblyName, IFXNMPCFGConstants.PROVIDER_NAME, true) == 0)
							{
								bGenericDepNodeFound = true;
								Log("Found existing dependentAssembly for our generic provider");
								PopulateDependentAssemblyGeneric(configDoc, dependentAssemblyElement, bRedirect_11_20);
							}
							else if (string.Compare(depAssemblyName, provSpecificIdentityName, true) == 0)
							{
								bDepNodeFound = true;
								Log("Found existing dependentAssemby for our specific provider: " + provSpecificIdentityName);
								// A v1.1 binding points at the 1.1 DLL under the 1.1 folder and
								// gets no redirect. Every other binding points at the 2.0 codeBase
								// and redirects the 1.1 version to the level's 2.0 version.
								if ( appliesTo.StartsWith("v1.1") )
								{
									PopulateDependentAssembly(configDoc, dependentAssemblyElement, provSpecificIdentityName, provSpecificVersion11, provSpecificDLLName, null);
								}
								else if ( appliesTo.StartsWith("v2.0")
										  || appliesTo == string.Empty )
								{
									PopulateDependentAssembly(configDoc, dependentAssemblyElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);
								}
								else 
								{
									PopulateDependentAssembly(configDoc, dependentAssemblyElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);
								}
								Log(dependentAssemblyElement.OuterXml, true);
							}
						}
					} // done iterating through dependentAssemblies
					if (bGenericDepNodeFound == false) 
					{
						// Create it if it didn't exist

						Log("Did not find dependentAssembly node for generic provider ");
						// The generic entry for a v1.1 binding, or for a binding with an
						// unrecognized appliesTo, has no redirect. For v2.0 and empty appliesTo it
						// follows bRedirect_11_20.
						if ( appliesTo.StartsWith("v1.1"))
						{
							CreateDependentAssemblyGeneric(configDoc, assemblyBindingElement,false);
						}
						else if ( appliesTo.StartsWith("v2.0")
								 || appliesTo == string.Empty )
						{
							CreateDependentAssemblyGeneric(configDoc, assemblyBindingElement, bRedirect_11_20);
						}
						else
						{
							CreateDependentAssemblyGeneric(configDoc, assemblyBindingElement,false);
						}
						Log(assemblyBindingElement.OuterXml, true);
					}

					// The specific entry is created with the same version and path choice as the
					// update branch above.
					if (bDepNodeFound == false ) 
					{
						// Create it if it didn't exist

						Log("Did not find dependentAssembly node for specific provider " + provSpecificIdentityName);
						if ( appliesTo.StartsWith("v1.1"))
						{
							CreateDependentAssembly(configDoc, assemblyBindingElement, provSpecificIdentityName, provSpecificVersion11, provSpecificDLLName, null);
						}
						else if ( appliesTo.StartsWith("v2.0")
								|| appliesTo == string.Empty )
						{
							CreateDependentAssembly(configDoc, assemblyBindingElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);
						}
						else 
						{
							CreateDependentAssembly(configDoc, assemblyBindingElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);
						}

						Log(assemblyBindingElement.OuterXml, true);
					}
				}
			}
			// Create assemblyBinding for 2.0 if it didn't exist
			if (CSDK20Default == false && iFWVersion >= 2)
			{
				// Added only when no binding with appliesTo starting "v2.0" was seen. The new
				// binding gets the asm.v1 namespace attribute, an appliesTo of "v" plus the 2.0
				// version, a redirecting generic entry and the 2.0 specific entry.
				Log("Create assemblyBinding for 2.0.50727");
				XmlElement newAssemblyBindingElement = configDoc.CreateElement("assemblyBinding");
				newAssemblyBindingElement.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");
				newAssemblyBindingElement.SetAttribute("appliesTo", "v" + IFXNMPCFGConstants.FW20_VERSION);
				runtimeElement.AppendChild(newAssemblyBindingElement);

				CreateDependentAssemblyGeneric(configDoc, newAssemblyBindingElement, true);
				CreateDependentAssembly(configDoc, newAssemblyBindingElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);

				Log(newAssemblyBindingElement.OuterXml, true);
			}
			// Create assemblyBinding for default if it didn't exist
			if (LegacyDefault == false)
			{
				// Added only when no binding with empty appliesTo was seen, so every Framework
				// version that reads this file without a more specific binding also finds the
				// provider.
				Log("Create assemblyBinding for default version");
				XmlElement newAssemblyBindingElement = configDoc.CreateElement("assemblyBinding");
				newAssemblyBindingElement.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");
				newAssemblyBindingElement.SetAttribute("appliesTo", "");
				runtimeElement.AppendChild(newAssemblyBindingElement);
				CreateDependentAssemblyGeneric(configDoc, newAssemblyBindingElement, true);
				CreateDependentAssembly(configDoc, newAssemblyBindingElement, provSpecificIdentityName, provSpecificVersion20, provSpecificCodebase, provSpecificVersion11);
				Log(newAssemblyBindingElement.OuterXml, true);
			}
		}
		/// <summary>
		/// Builds a new dependentAssembly with the same xmlns attribute value as its
		/// assemblyBinding, fills it, then appends it. A version starting with "none" means no
		/// entry is created. A level starting with "none" gives such a 2.0 version, for example
		/// "none" gives "none.2".
		/// </summary>
		void CreateDependentAssembly(XmlDocument configDoc, XmlElement assemblyBindingElement, string provIdentityName, string provSpecificVersion, string provSpecificCodebase, string provSpecific11Version)
		{
			if (provSpecificVersion.StartsWith("none"))
			{
				return;  // never get here from typical operations
			}

			System.Xml.XmlElement dependentAssemblyElement = configDoc.CreateElement("dependentAssembly");
			string xmlnsVal = GetAttributeNonCaseSensitive(assemblyBindingElement, "xmlns");			
			dependentAssemblyElement.SetAttribute("xmlns", xmlnsVal);
			PopulateDependentAssembly(configDoc, dependentAssemblyElement, provIdentityName, provSpecificVersion, provSpecificCodebase, provSpecific11Version);
			assemblyBindingElement.AppendChild(dependentAssemblyElement);
		}
		/// <summary>
		/// Same as CreateDependentAssembly but for the generic provider name. It is never skipped.
		/// </summary>
		void CreateDependentAssemblyGeneric(XmlDocument configDoc, XmlElement assemblyBindingElement, bool bRedirect_11_20)
		{
			System.Xml.XmlElement dependentAssemblyElement = configDoc.CreateElement("dependentAssembly");
			string xmlnsVal = GetAttributeNonCaseSensitive(assemblyBindingElement, "xmlns");
			dependentAssemblyElement.SetAttribute("xmlns", xmlnsVal);
			PopulateDependentAssemblyGeneric(configDoc, dependentAssemblyElement, bRedirect_11_20 );
			assemblyBindingElement.AppendChild(dependentAssemblyElement);
		}

		/// <summary>
		/// Adds the identity, then a bindingRedirect from the 1.1 version to this version when a
		/// 1.1 version is given, then the codeBase. Each step checks for an existing child first,
		/// so calling this on a filled element adds nothing twice.
		/// </summary>
		void PopulateDependentAssembly(XmlDocument configDoc, XmlElement dependentAssembly, string provIdentityName, string provSpecificVersion, string provSpecificCodebase, string provSpecific11Version)
		{
			AddAssemblyIdentity(configDoc, dependentAssembly, provIdentityName, IFXNMPCFGConstants.PROVIDER_KEY, IFXNMPCFGConstants.PROVIDER_CULTURE);

			if (provSpecific11Version != null) 
			{
				AddBindingRedirect(configDoc, dependentAssembly, provSpecific11Version, provSpecificVersion);
			}			
			AddCodeBase(configDoc, dependentAssembly, provSpecificVersion, provSpecificCodebase);
		}
		/// <summary>
		/// The generic entry gets an identity and, when asked, a redirect from the generic 1.1
		/// version to the generic 2.0 version. It never gets a codeBase.
		/// </summary>
		void PopulateDependentAssemblyGeneric(XmlDocument configDoc, XmlElement dependentAssembly, bool bRedirect_11_20 )
		{
			AddAssemblyIdentity(configDoc, dependentAssembly, IFXNMPCFGConstants.PROVIDER_NAME, IFXNMPCFGConstants.PROVIDER_KEY, IFXNMPCFGConstants.PROVIDER_CULTURE);
			
			if (bRedirect_11_20) 
			{
				AddBindingRedirect(configDoc, dependentAssembly, IFXNMPCFGConstants.PROVIDERV9_GENERIC11, IFXNMPCFGConstants.PROVIDERV9_GENERIC20);
			}
		}
		/// <summary>
		/// The XmlNode overload is picked by the removal loops and the XmlElement overload by the
		/// registration loop. Both return string.Empty for a node with no children.
		/// </summary>
		string GetDependentAssemblyIdentity(XmlNode depAssembly)
		{
			string depname = string.Empty;
			if (depAssembly.HasChildNodes)
			{
				XmlNodeList depNodes = depAssembly.ChildNodes;
				depname = GetDependentAssemblyIdentity(depNodes);
			}
			return depname;
		}
		
		string GetDependentAssemblyIdentity(XmlElement depAssembly)
		{
			string depname = string.Empty;
			if (depAssembly.HasChildNodes)
			{
				XmlNodeList depNodes = depAssembly.ChildNodes;
				depname = GetDependentAssemblyIdentity(depNodes);
			}
			return depname;
		}
		
		/// <summary>
		/// Returns the name attribute of the first assemblyIdentity child, or string.Empty if there
		/// is none. GetAttributeNonCaseSensitive returns string.Empty rather than null, so the
		/// first assemblyIdentity ends the search even when it has no name.
		/// </summary>
		string GetDependentAssemblyIdentity(XmlNodeList depNodes)
		{
			string depname = string.Empty;
			// Iterate through the depNodes to extract identity (i.e., name="xobask")
			for(int ind =0; ind < depNodes.Count; ind++)
			{
				XmlElement e = depNodes[ind] as XmlElement;
				if (e != null) 
				{
					string localname = e.LocalName;
					localname = localname.Trim().ToLower();
					if (string.Compare(localname,  "assemblyidentity",true) == 0  )
					{
						// return name attribute
						string name = GetAttributeNonCaseSensitive(e, "name");
						if (name != null )
						{
							depname = name;
							break;
						}
					}
				}
			}
			return depname;
		}

		/// <summary>
		/// Appends &lt;assemblyIdentity name publicKeyToken culture&gt; unless a child with the
		/// same three values, compared ignoring case, already exists. A child with the same name
		/// but another token or culture does not count as a match, so a second identity is added
		/// next to it.
		/// </summary>
		void AddAssemblyIdentity(XmlDocument doc, XmlElement asmDependent, string name, string key, string culture)
		{
			// Check to make sure assemblyIdentity with 
			//  name, publicKeyToken and culture
			// does not exist
			XmlNodeList asmDepChildren = asmDependent.ChildNodes;
			bool bFound = false;
			for (int ichild = 0; ichild < asmDepChildren.Count; ichild++)
			{
				XmlElement child = asmDepChildren[ichild] as XmlElement;
				if (child != null)
				{
					string localname = child.LocalName;
					localname = localname.Trim().ToLower();
					if (localname == "assemblyidentity")
					{
						string foundname = GetAttributeNonCaseSensitive(child, "name");
						string foundpubkey = GetAttributeNonCaseSensitive(child, "publickeytoken");
						string foundcult = GetAttributeNonCaseSensitive(child, "culture");
						if (string.Compare(foundname, name, true) == 0 &&
							string.Compare(foundpubkey, key, true) == 0 &&
							string.Compare(foundcult, culture, true) == 0)
						{
							bFound = true;
							Log("Found existing assemblyIdentity - " + child.OuterXml);
							break;
						}
					}
				}
			}

			// Create the entry if it isn't there
			if (bFound == false)
			{
				XmlElement assemblyIdentity = doc.CreateElement("assemblyIdentity");
				assemblyIdentity.SetAttribute("name", name);
				assemblyIdentity.SetAttribute("publicKeyToken", key);
				assemblyIdentity.SetAttribute("culture", culture);
				asmDependent.AppendChild(assemblyIdentity);
			}


		}
					
		/// <summary>
		/// Appends &lt;bindingRedirect oldVersion newVersion&gt; unless one with the same pair,
		/// ignoring case, already exists. It matches children on their qualified Name, so a
		/// prefixed bindingRedirect element is not recognized.
		/// </summary>
		void AddBindingRedirect(XmlDocument doc, XmlElement asmDependent, string oldVersion, string newVersion)
		{

			// Check to make sure bindingRedirect does not exist already
			XmlNodeList asmDepChildren = asmDependent.ChildNodes;
			bool bFound = false;
			for (int ichild = 0; ichild < asmDepChildren.Count; ichild++)
			{
				XmlElement child = asmDepChildren[ichild] as XmlElement;
				if (child != null)
				{
					string localname = child.Name;
					localname = localname.Trim().ToLower();
					if (localname == "bindingredirect")
					{
						string foundOld = GetAttributeNonCaseSensitive(child, "oldversion");
						string foundNew = GetAttributeNonCaseSensitive(child, "newversion");
						if (string.Compare(foundOld, oldVersion, true) == 0 &&
							string.Compare(foundNew, newVersion, true) == 0)
						{
							bFound = true;
							Log("Found existing BindingRedirect " + child.OuterXml);
							break;
						}
					}
				}
			}

			// Create entry if it isn't there
			if (bFound == false)
			{
				XmlElement bindingRedirect = doc.CreateElement("bindingRedirect");
				bindingRedirect.SetAttribute("oldVersion", oldVersion);
				bindingRedirect.SetAttribute("newVersion", newVersion);
				asmDependent.AppendChild(bindingRedirect);
			}
						
		}
		
		/// <summary>
		/// Ensures exactly the given href for this version. After an href is updated the loop keeps
		/// going, so every codeBase with this version ends up pointing at the new href, and no new
		/// element is appended.
		/// </summary>
		void AddCodeBase(XmlDocument doc, XmlElement asmDependent, string version, string href)
		{
			// Check to make sure codebase for this version 
			// doesn't exist, or if it does, that it is
			// configured correctly.

			//  <codeBase version="1.0.0.0"
			//          href="file:///C:/IfxDotNet/bin/92_32/asm10/6/IBM.Data.Prireria.dll"/>
			//  <codeBase version="7.20.1.2"
			//          href="file:///C:/IfxDotNet92/bin/92_32/asm12/6/IBM.Data.Prireria.dll"/>

			XmlNodeList asmDepChildren = asmDependent.ChildNodes;
			bool bFound = false;
			for (int ichild = 0; ichild < asmDepChildren.Count; ichild++)
			{
				XmlElement child = asmDepChildren[ichild] as XmlElement;
				if (child != null)
				{
					string localname = child.Name;
					localname = localname.Trim().ToLower();
					if (localname == "codebase")
					{
						// Found a codebase - check version
						string foundversion = GetAttributeNonCaseSensitive(child, "version");
						// A codeBase is matched by version only. When the href differs it is
						// overwritten in place, so re-registering from a new PRIRERIADIR repoints
						// the existing entry instead of adding a second codeBase for the same
						// version.
						if (string.Compare(foundversion, version, true) == 0)
						{
							string foundhref = GetAttributeNonCaseSensitive(child, "href");
							if (string.Compare(foundhref, href, true) == 0)
							{
								bFound = true;
								Log("Found existing codebase - " + child.OuterXml);
								break;
							}
							else
							{
								// update codebase href
								child.SetAttribute("href", href);
								bFound = true;
							}
						}
					}
				}
			}

			// Create entry if it isn't there
			if (bFound == false)
			{
				XmlElement codebase = doc.CreateElement("codeBase");
				codebase.SetAttribute("version", version);
				codebase.SetAttribute("href", href);
				asmDependent.AppendChild(codebase);
			}
		}

		/// <summary>
		/// Removes the level's dependentAssembly entries from every child of &lt;runtime&gt;, or
		/// every entry starting with PROVIDER_NAME when uninstalling all. Then it deletes each
		/// runtime child left with no child nodes. The file is changed only in memory.
		/// ProcessConfigFile saves it.
		/// </summary>
		void RemoveProviderFromMachineConfig(XmlDocument configDoc, string provLevel)
		{
			String node = "/configuration/runtime/*";
			XmlNodeList machineConfigNodes = configDoc.SelectNodes(node);
			if (machineConfigNodes == null)
				return;

			string provSpecificIdentityName = string.Empty;
			// When uninstalling all, the specific name stays empty and the prefix test below does
			// the matching.
			if (_bUninstallAll == false) 
			{
				provSpecificIdentityName = BuildProviderSpecificIdentityName(provLevel);
				Log("provSpecificIdentityName="+provSpecificIdentityName);
			}

			for (int i = 0; i < machineConfigNodes.Count; i++)
			{
				XmlNode assemblyBindingNode = machineConfigNodes[i];
				
				// ChildNodes is a live list, so after RemoveChild its Count and indexes shift. The
				// do-while restarts the scan from index 0 after each removal until a full pass
				// removes nothing.
				XmlNodeList dependentAssemblyList = assemblyBindingNode.ChildNodes;
				// Prune dependentAssemblies if we are uninstalling
				bool bDone;
				do
				{
					bDone = true;
					for(int djj =0; djj < dependentAssemblyList.Count; djj++)
					{
						XmlNode dependentAssemblyNode = dependentAssemblyList[djj];
						string identity = GetDependentAssemblyIdentity(dependentAssemblyNode);
						identity = identity.Trim().ToLower();
						Log("AssemblyIdentity[" + djj + "]="+identity );

						// This only matches on the specific version when unregistering a level.

						// Here, if uninstalling all, just match on the base assembly name
						if ( ( _bUninstallAll && identity.StartsWith(IFXNMPCFGConstants.PROVIDER_NAME.ToLower()) )
							 ||
							 (string.Compare(identity, provSpecificIdentityName, true) == 0) )
						{
							bDone = false;
							Log(" Removing dependentAssemblyNode for " + identity);
							assemblyBindingNode.RemoveChild(dependentAssemblyNode);
							Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count);
							break;
						}
					}
				} while(bDone == false); // end prune dependentAssemblies if required

			}

			// Prune assemblyBindings
			String node2 = "/configuration/runtime";
			// This prune removes any child of runtime that ends up with no child nodes, whatever
			// its name, including one that was already empty before this run.
			XmlNode runtimeNode = configDoc.SelectSingleNode(node2);
			if (runtimeNode != null)
			{
				XmlNodeList assemblyBindingList = runtimeNode.ChildNodes;
				bool bDone;
				do
				{
					bDone = true;
					for(int i = 0; i < assemblyBindingList.Count; i++)
					{
						XmlNode assemblyBindingNode = assemblyBindingList[i];
						Log("bindingNode "+i);
						if (assemblyBindingNode.HasChildNodes == false)
						{
							bDone = false;

							runtimeNode.RemoveChild(assemblyBindingNode);
							Log("removed "+i);
							break;
						}
					}
				} while(bDone == false); // end prune
			}
		}

		/// <summary>
		/// Same two passes as RemoveProviderFromMachineConfig, but always matching the
		/// PROVIDER_NAME prefix, whatever the level or flags.
		/// </summary>
		void RemoveAllProvidersFromMachineConfig(XmlDocument configDoc)
		{
			String node = "/configuration/runtime/*";
			XmlNodeList machineConfigNodes = configDoc.SelectNodes(node);
			if (machineConfigNodes == null)
				return;
			

			for (int i = 0; i < machineConfigNodes.Count; i++)
			{
				XmlNode assemblyBindingNode = machineConfigNodes[i];
				
				XmlNodeList dependentAssemblyList = assemblyBindingNode.ChildNodes;
				// Prune dependentAssemblies if we are uninstalling
				bool bDone;
				do
				{
					bDone = true;
					for(int djj =0; djj < dependentAssemblyList.Count; djj++)
					{
						XmlNode dependentAssemblyNode = dependentAssemblyList[djj];
						string identity = GetDependentAssemblyIdentity(dependentAssemblyNode);
						identity = identity.Trim().ToLower();
						Log("AssemblyIdentity[" + djj + "]="+identity );

						// Just match on the base assembly name "IBM.Data.Prireria"
						if ( identity.StartsWith(IFXNMPCFGConstants.PROVIDER_NAME.ToLower()) )
						{
							bDone = false;
							Log(" Removing dependentAssemblyNode for " + identity);
							assemblyBindingNode.RemoveChild(dependentAssemblyNode);
							Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count);
							break;
						}
					}
				} while(bDone == false); // end prune dependentAssemblies if required

			}

			// Prune assemblyBindings
			String node2 = "/configuration/runtime";
			XmlNode runtimeNode = configDoc.SelectSingleNode(node2);
			if (runtimeNode != null)
			{
				XmlNodeList assemblyBindingList = runtimeNode.ChildNodes;
				bool bDone;
				do
				{
					bDone = true;
					for(int i = 0; i < assemblyBindingList.Count; i++)
					{
						XmlNode assemblyBindingNode = assemblyBindingList[i];
						Log("bindingNode "+i);
						if (assemblyBindingNode.HasChildNodes == false)
						{
							bDone = false;
							//should delete it
							runtimeNode.RemoveChild(assemblyBindingNode);
							Log("removed "+i);
							break;
						}
					}
				} while(bDone == false); // end prune
			}
		}
		
		/// <summary>
		/// Asks the running runtime for the path of its own machine.config. Any error ends the
		/// process with EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG.
		/// </summary>
		string GetMachineConfigFile()
		{
			string machineConfig = string.Empty;
			try 
			{
				// At runtime find the machine.config
				machineConfig = System.Runtime.InteropServices.RuntimeEnvironment.SystemConfigurationFile;
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG);
			}
			return machineConfig;
		}
		
		// Load the MACHINECONFIG file we found
		XmlDocument LoadMachineConfig(string machineConfig)
		{
			// Parses the file into a new XmlDocument. A load or parse error ends the process, so
			// callers always get a loaded document.
			Log("Loading " + machineConfig + " ...");
			
			// find our place in the system, parse and add an entry for
			// us to our .NET Framework configuration file			
			XmlDocument configDoc = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities referenced by the
			// file.
			configDoc.XmlResolver = null;
			try 
			{
				configDoc.Load(machineConfig);
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG);
			}
          
			Log("File loaded into memory.");
			return configDoc;
		}

		/// <summary>
		/// Returns the value of the first attribute whose local name matches, ignoring case and
		/// surrounding spaces. It returns string.Empty, never null, when there is no match. Because
		/// only local names are compared, prefixed attributes match too, and the default namespace
		/// declaration matches "xmlns".
		/// </summary>
		string GetAttributeNonCaseSensitive(XmlElement e, string targetAttrib)
		{
			targetAttrib = targetAttrib.Trim().ToLower();
			XmlAttributeCollection attribs = e.Attributes;
			foreach (XmlAttribute attrib in attribs)
			{
				string an = attrib.LocalName.Trim().ToLower();
				if (string.Compare(an, targetAttrib, true) == 0 )
				{
					return attrib.Value;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// The folder that holds the core library of the running runtime. It is used only for
		/// logging.
		/// </summary>
		static string GetFrameworkDirectory() 
		{
			return Path.GetDirectoryName(typeof(object).Assembly.Location);
		}

		/// <summary>
		/// Returns null when the variable is not set, which is why callers test both null and
		/// empty. A permission error or other failure ends the process.
		/// </summary>
		string GetEnvironmentVariable(string var)
		{
			string value = string.Empty;

			try 
			{
				value = System.Environment.GetEnvironmentVariable(var);
			}
			catch (SecurityException se)
			{
				Log(se.ToString());
				ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR_SEC);
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR);
			}

			return value;
		}

		/// <summary>
		/// Returns the install directory and caches it in _PRIRERIADIR. The first source that works
		/// wins: -ifxpath (already checked by ProcessArgs), then the PRIRERIADIR environment
		/// variable if that folder exists, then two levels above this program's file if that folder
		/// has bin\&lt;VER20_DIR&gt;. If all three fail, the process ends. Run ignores the return
		/// value and reads the field.
		/// </summary>
		string GetPRIRERIADIR()
		{
			string prireriadir = GetEnvironmentVariable("PRIRERIADIR");
			DirectoryInfo dir = null;
			
			Log("GetPRIRERIAPath");

			// First check command line
			if (_PRIRERIADIR != string.Empty)
			{
				return _PRIRERIADIR;
			}

			// Then the environment variable; when unset or missing, the search falls through to the
			// location of this program.
			if (prireriadir  != null ) 
			{
				if (prireriadir != string.Empty)
				{
					// Verify it exists
					dir = new DirectoryInfo(prireriadir);
					if (dir.Exists) 
					{
						Log("PRIRERIADIR found via environment variable PRIRERIADIR");
						_PRIRERIADIR = prireriadir;
						return _PRIRERIADIR;
					}
				}
			}

			// Then finally try two levels up from our own location
			try 
			{
				// Example: for C:\CSDK\bin\ifxnmpcfg.exe, Parent is C:\CSDK\bin and Parent.Parent
				// is C:\CSDK, which is accepted when C:\CSDK\bin\<VER20_DIR> exists.
				DirectoryInfo myAssembly = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);	
				DirectoryInfo bin = myAssembly.Parent.Parent;
				if (bin.Exists)
				{
					String check2 = bin.FullName + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + IFXNMPCFGConstants.VER20_DIR;
					if (System.IO.Directory.Exists(check2))
					{
						Log("PRIRERIADIR found via current codebase");
						_PRIRERIADIR = bin.FullName;
						return _PRIRERIADIR;
					}
				}
			} 
			catch (Exception e )
			{
				Log(e.ToString());
				Log("Let's try again");
			}
			// Reached only when every source failed, because each success returns early.
			if (_PRIRERIADIR == string.Empty) 
			{
				Log("Unable to get PRIRERIADIR");
				ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_PRIRERIADIR);
			}

			return _PRIRERIADIR;
		}

		/// <summary>
		/// Keeps one &lt;add&gt; for the provider under
		/// configuration/system.data/DbProviderFactories in the 2.0 file. Registering creates
		/// missing sections. Unregistering returns early when either section is missing, so it
		/// never creates one. provLevel is only logged. Any exception ends the process with
		/// EXIT_SUPPORT_FACTORIES_FAILED.
		/// </summary>
		void SupportFactoryInMachineConfig_Fw20(XmlDocument configDoc, string provLevel, bool bRegister)
		{
			Log("_______________________________________________________");
			Log("SupportFactoryInMachineConfig( provLevel = " + provLevel + " bRegister = "+bRegister+")");
			Log("_______________________________________________________");

			try
			{
				// Build the strong name of the factory type, e.g.
				// "System.Data.OleDb.OleDbFactory, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"
				// 110 is just an initial capacity. StringBuilder grows past it if needed.
				StringBuilder sb = new StringBuilder(110);
				// The result reads "IBM.Data.Prireria.IfxFactory, " followed by PROVIDER_NAME, ",
				// Version=", the generic 2.0 version, ", Culture=neutral, PublicKeyToken=" and
				// PROVIDER_KEY.
				sb.Append("IBM.Data.Prireria.IfxFactory, ");
				sb.Append(IFXNMPCFGConstants.PROVIDER_NAME);
				sb.Append(", Version=");
				sb.Append(IFXNMPCFGConstants.PROVIDERV9_GENERIC20);
				sb.Append(", Culture=neutral, PublicKeyToken=");
				sb.Append(IFXNMPCFGConstants.PROVIDER_KEY);
				String CSHP_STRONG_NAME = sb.ToString();
				
				String invariant = IFXNMPCFGConstants.PROVIDER_NAME;
				String displayName = "IBM Prireria .NET Data Provider";
				String description = "IBM Prireria Data Provider for .NET Framework 2.0";

				// Locate <configuration>
				XmlElement root = configDoc.DocumentElement;

				// Locate or create <system.data>
				XmlElement systemData = null;
				// Finds system.data by the element's full name, ignoring case and spaces.
				// DbProviderFactories below is matched by local name.
				XmlNodeList systemDataElements = root.ChildNodes;
				for (int iac = 0; iac < systemDataElements.Count; iac++)
				{
					XmlElement e = systemDataElements[iac] as XmlElement;
					if (e != null)
					{
						if (e.Name.Trim().ToLower() == "system.data" )
						{
							systemData = e;
							break;
						}
					}
				}
				// Create section if it does not exist
				if (systemData == null)
				{
					// If we are removing the provider, we need to return at
					// this point. We dont' want to create this section if user
					// was trying to remove it.
					// Only add this section if we need to add
					if (bRegister == false)
						return;

					systemData = configDoc.CreateElement("system.data");
					root.AppendChild(systemData);
				}
			
				// Locate or create <DbProviderFactories> section
				XmlElement dbProviderFactories = null;
				XmlNodeList dbProviderFactoriesList = systemData.ChildNodes;
				for (int ifact = 0; ifact < dbProviderFactoriesList.Count; ifact++)
				{
					XmlElement e = dbProviderFactoriesList[ifact] as XmlElement;
					if (e != null)
					{
						if (e.LocalName.Trim().ToLower() == "dbproviderfactories")
						{ 
							dbProviderFactories = e;
							break;
						}
					}
				}
				// Create Providers if they do not exist
				if (dbProviderFactories == null)
				{
					
					// If we are removing the provider, we need to return at
					// this point. 
					// Only add this section if we need to add
					if (bRegister == false)
						return;

					dbProviderFactories = configDoc.CreateElement("DbProviderFactories");
					systemData.AppendChild(dbProviderFactories);
				}

				// Uninstalling all removes every factory whose invariant starts with PROVIDER_NAME
				// and adds nothing, even when the register flag is set.
				if (_bUninstallAll )
				{
					RemoveAllProviderFactorySupport(dbProviderFactories);
				}
				else 
				{
					// Removing and then appending keeps exactly one entry for this invariant, as
					// long as case matches. Running register twice does not duplicate it, and the
					// entry always moves to the end of DbProviderFactories. Unregister only removes.
					RemoveProviderFactorySupport(dbProviderFactories,invariant);
					// Add IBM's provider support element
					if (bRegister)
						AddProviderFactorySupportElement(configDoc, dbProviderFactories, displayName, invariant, description, CSHP_STRONG_NAME);
				}
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_SUPPORT_FACTORIES_FAILED);
			}
		}

		/// <summary>
		/// Same steps as the 2.0 version, for the 4.0 file, with the generic 4.0 version in the
		/// type name and a 4.0 description. Keep the two in step when changing either one.
		/// </summary>
		void SupportFactoryInMachineConfig_Fw40(XmlDocument configDoc, string provLevel, bool bRegister)
		{
			Log("_______________________________________________________");
			Log("SupportFactoryInMachineConfig( provLevel = " + provLevel + " bRegister = "+bRegister+")");
			Log("_______________________________________________________");

			try
			{
				// Build the strong name of the factory type, e.g.
				// "System.Data.OleDb.OleDbFactory, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"
				StringBuilder sb = new StringBuilder(110);
				sb.Append("IBM.Data.Prireria.IfxFactory, ");
				sb.Append(IFXNMPCFGConstants.PROVIDER_NAME);
				sb.Append(", Version=");
				sb.Append(IFXNMPCFGConstants.PROVIDERV9_GENERIC40);
				sb.Append(", Culture=neutral, PublicKeyToken=");
				sb.Append(IFXNMPCFGConstants.PROVIDER_KEY);
				String CSHP_STRONG_NAME = sb.ToString();
				
				String invariant = IFXNMPCFGConstants.PROVIDER_NAME;
				String displayName = "IBM Prireria .NET Data Provider";
				String description = "IBM Prireria Data Provider for .NET Framework 4.0";

				// Locate <configuration>
				XmlElement root = configDoc.DocumentElement;

				// Locate or create <system.data>
				XmlElement systemData = null;
				XmlNodeList systemDataElements = root.ChildNodes;
				for (int iac = 0; iac < systemDataElements.Count; iac++)
				{
					XmlElement e = systemDataElements[iac] as XmlElement;
					if (e != null)
					{
						if (e.Name.Trim().ToLower() == "system.data" )
						{
							systemData = e;
							break;
						}
					}
				}
				// Create section if it does not exist
				if (systemData == null)
				{
					// If we are removing the provider, we need to return at
					// this point. We dont' want to create this section if user
					// was trying to remove it.
					// Only add this section if we need to add
					if (bRegister == false)
						return;

					systemData = configDoc.CreateElement("system.data");
					root.AppendChild(systemData);
				}
			
				// Locate or create <DbProviderFactories> section
				XmlElement dbProviderFactories = null;
				XmlNodeList dbProviderFactoriesList = systemData.ChildNodes;
				for (int ifact = 0; ifact < dbProviderFactoriesList.Count; ifact++)
				{
					XmlElement e = dbProviderFactoriesList[ifact] as XmlElement;
					if (e != null)
					{
						if (e.LocalName.Trim().ToLower() == "dbproviderfactories")
						{ 
							dbProviderFactories = e;
							break;
						}
					}
				}
				// Create Providers if they do not exist
				if (dbProviderFactories == null)
				{
					
					// If we are removing the provider, we need to return at
					// this point. 
					// Only add this section if we need to add
					if (bRegister == false)
						return;

					dbProviderFactories = configDoc.CreateElement("DbProviderFactories");
					systemData.AppendChild(dbProviderFactories);
				}

				if (_bUninstallAll )
				{
					RemoveAllProviderFactorySupport(dbProviderFactories);
				}
				else 
				{
					RemoveProviderFactorySupport(dbProviderFactories,invariant);
					// Add IBM's provider support element
					if (bRegister)
						AddProviderFactorySupportElement(configDoc, dbProviderFactories, displayName, invariant, description, CSHP_STRONG_NAME);
				}
			}
			catch (Exception e) 
			{
				Log(e.ToString());
				ProgramExit(EXITRC.EXIT_SUPPORT_FACTORIES_FAILED);
			}
		}
		/// <summary>
		/// Removes every &lt;add&gt; whose invariant starts with PROVIDER_NAME, ignoring case.
		/// Other children and other providers are left in place.
		/// </summary>
		void RemoveAllProviderFactorySupport(XmlElement dbProviderFactoriesElem)
		{
			Log("Removing all provider factories from DbProviderFactories");

			// Child elements that are not <add>, such as <remove> or <clear>, are never removed,
			// even when their invariant matches.
			XmlNodeList dbProviderFactoriesChildren = dbProviderFactoriesElem.ChildNodes;
			if (dbProviderFactoriesChildren == null)
				return;

			bool bDone;
			do
			{
				bDone = true;
				for(int i = 0; i < dbProviderFactoriesChildren.Count; i++)
				{
					XmlElement addElem = dbProviderFactoriesChildren[i] as XmlElement;
					if (addElem != null)
					{
						// Restart-on-removal pass over the live child list, so adjacent matches
						// are all removed. Matching is on invariant prefix ignoring case, so every
						// IBM.Data.Prireria* factory goes.
						if (addElem.LocalName.Trim().ToLower() == "add")
						{
							string name = GetAttributeNonCaseSensitive(addElem, "invariant");
							if (name != null)
							{
								name = name.Trim().ToLower();
								if ( name.StartsWith(IFXNMPCFGConstants.PROVIDER_NAME.ToLower() ))
								{
									bDone = false;
									Log("Removing DbProviderFactory for " + name);
									dbProviderFactoriesElem.RemoveChild(dbProviderFactoriesChildren[i]);
									break;
								}
							}
						}
					}
				}
			} while(bDone == false); // end prune
		}
		/// <summary>
		/// Removes every &lt;add&gt; child whose invariant equals the given string exactly. Unlike
		/// RemoveAllProviderFactorySupport, this match is case-sensitive and needs the whole
		/// string.
		/// </summary>
		void RemoveProviderFactorySupport(XmlElement dbProviderFactoriesElem, string invariant)
		{
			Log("Removing provider factory support for " + invariant);

			XmlNodeList dbProviderFactoriesChildren = dbProviderFactoriesElem.ChildNodes;
			// In the live list the node after a removed one takes index i, so i steps back after
			// each removal and two adjacent matching entries both go.
			for (int i = 0; i < dbProviderFactoriesChildren.Count; i ++)
			{
				XmlElement addElem = dbProviderFactoriesChildren[i] as XmlElement;
				if (addElem != null)
				{
					if (addElem.LocalName.Trim().ToLower() == "add")
					{
						string name = GetAttributeNonCaseSensitive(addElem, "invariant");
						if (name == invariant)
						{
							Log("Found factory: ");
							Log(addElem.OuterXml,true);
							dbProviderFactoriesElem.RemoveChild(addElem);
							i--;
							Log("Node removed.");
						}
					}
				}
			}
		}
		/// <summary>
		/// Appends &lt;add name invariant description type&gt; as the last child, so after
		/// RemoveProviderFactorySupport the provider's entry always comes last.
		/// </summary>
		void AddProviderFactorySupportElement(XmlDocument configDoc, XmlElement dbProviderFactoriesElem, string displayName, string invariant, string description, string strongName)
		{
			XmlElement newFactory = configDoc.CreateElement("add");
			newFactory.SetAttribute("name", displayName);
			newFactory.SetAttribute("invariant", invariant);
			newFactory.SetAttribute("description", description);
			newFactory.SetAttribute("type", strongName);
			dbProviderFactoriesElem.AppendChild(newFactory);
			Log("Appended factory node: ");
			Log(newFactory.OuterXml,true);
		}
		/// <summary>
		/// Example: level "3.0.0" gives PROVIDER_NAME + ".3.0.0". This string is both the
		/// dependentAssembly identity and, with ".dll" added, the DLL file name in the codeBase.
		/// </summary>
		string BuildProviderSpecificIdentityName(string provLevel)
		{
			return IFXNMPCFGConstants.PROVIDER_NAME + "." + provLevel;
		}
		string BuildProviderSpecificDLLName(string provLevel)
		{
			return BuildProviderSpecificIdentityName(provLevel) + ".dll";
		}
		
		/// <summary>
		/// Ignores the level and returns the generic 1.1 version, so every level redirects from the
		/// same old version.
		/// </summary>
		string BuildProviderSpecificVersion11(string provLevel)
		{
			return IFXNMPCFGConstants.PROVIDERV9_GENERIC11;
		}
		string BuildProviderSpecificVersion20(string provLevel)
		{
            return provLevel+".2";
		}
		
		/// Log the msg to the screen (if not in silent mode)
		/// and if a log file is specified,to there as well.
		///
		void Log(string msg)
		{
			// Plain text. It is written to the console only when not silent, and always to the log
			// file once one is open.
			Log(msg, false);
			
		}

		/// <summary>
		/// With bXmlData set, the text is split on '&gt;' and each piece gets its '&gt;' back on
		/// its own line, with empty pieces skipped. Example: "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;" splits
		/// into "&lt;a", "&lt;b/", "&lt;/a" and "", so it prints "&lt;a&gt;", "&lt;b/&gt;" and
		/// "&lt;/a&gt;", then a blank line. A '&gt;' inside an attribute value also starts a new
		/// line.
		/// </summary>
		void Log(string msg, bool bXmlData)
		{
				if (_bSilent == false)
				{
					if (bXmlData == false)
					{
						Console.WriteLine(msg);
					}
					else
					{
						// spit out each node as its own line
						string[] brokenString = msg.Split('>');
						for(int i = 0;i < brokenString.Length; i++) 
						{
							if (brokenString[i].Trim() != "")
							{
								Console.WriteLine(brokenString[i] + ">");
							}
						}
						Console.WriteLine(); // add extra for easier reading
					}
				}

			if (_LogWriter != null)
			{
				if (bXmlData == false)
				{
					_LogWriter.WriteLine(msg);
				}
				else
				{
					// spit out each node as its own line
					string[] brokenString = msg.Split('>');
					for(int i = 0;i < brokenString.Length; i++) 
					{
						if (brokenString[i].Trim() != "")
						{
							_LogWriter.WriteLine(brokenString[i] + ">");
						}
					}
					_LogWriter.WriteLine(); // add extra for easier reading
				}
			}
		}
		
		/// <summary>
		/// Ends the process with the given code and never returns, so code after a ProgramExit call
		/// does not run. Without -silent it first prints the numeric code, its name and a hint. The
		/// usage code skips that text because the usage was just printed. Errors while closing the
		/// log are ignored so the exit still happens.
		/// </summary>
		void ProgramExit(EXITRC exitCode)
		{
			if (_bSilentSpecifiedExplictly == false && exitCode != EXITRC.EXIT_DISPLAYED_USAGE)
			{
				// provide the error code..
				Console.WriteLine("Program exited with error code {0} [{1}]", (int)exitCode, exitCode); 
			
				// and a message.
				Console.WriteLine(ExitCodeMessage(exitCode));
			}
			if (_LogWriter != null)
			{
				try 
				{
					_LogWriter.Flush();
					_LogWriter.Close();
				}
				catch (Exception )
				{
				}
			}
			System.Environment.Exit((int)exitCode);
		}
		/// <summary>
		/// Builds the hint text for an exit code. Codes without a case get only the closing note
		/// about -verbose, which is added for every code.
		/// </summary>
		string ExitCodeMessage(EXITRC exitCode)
		{
			StringBuilder sb = new StringBuilder();
			String nl = Environment.NewLine;
			switch (exitCode)
			{
				case (EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG):
					sb.Append("Unable to open MACHINE.CONFIG file." + nl);
					sb.Append("Please ensure no other program is using MACHINE.CONFIG." + nl);
					break;
				case (EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG):
					sb.Append("Unable to save MACHINE.CONFIG file." + nl);
					sb.Append("Please ensure no other program is using MACHINE.CONFIG." + nl);
					break;
				case (EXITRC.EXIT_INCORRECT_CLR_VERSION):
					sb.Append("Incorrect CLR version." + nl);
					break;
				case (EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR):
					sb.Append("Unable to get environment variable." + nl);
					break;
				case (EXITRC.EXIT_UNABLE_TO_GET_PRIRERIADIR):
					sb.Append("Unable to get IFXPATH." + nl);
					sb.Append("Re-run program inside a Prireria Command Window or ");
					sb.Append("set IFXPATH to the location of Prireria." + nl);
					break;
				case (EXITRC.EXIT_UNABLE_TO_VERIFY_CLR):
					sb.Append("Unable to verify CLR version" + nl);
					break;
				case (EXITRC.EXIT_SUPPORT_FACTORIES_FAILED):
					sb.Append("Failed to add DB2ProviderFactory support to MACHINE.CONFIG." + nl);
					break;
				case (EXITRC.REGISTRY_SECURITY_EXCEPTION):
					sb.Append("Unable to read from registry because of security constraints");
					sb.Append("Grant registry permissions to this assembly or ");
					sb.Append("run with a user that has more privileges");
					break;
				case (EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR):
					sb.Append("Unable to locate the Windows directory.");
					sb.Append("Set the environment variable SYSTEMROOT to the windows location");
					sb.Append("For example: set SYSTEMROOT=C:\\WINDOWS");
					break;
				case (EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC):
					sb.Append("Unable to remove provider from GAC." + nl);
					break;
				case (EXITRC.EXIT_UNKNOWN_ERROR):
					sb.Append("Unknown error occurred." + nl);
					break;
				default:
					break;
			}

			sb.Append(nl + "NOTE: Re-running program with the -verbose option will show more detail." + nl);
			return sb.ToString();
		}
		
		/// <summary>
		/// Prints the option summary and examples, then exits with EXIT_DISPLAYED_USAGE. Every call
		/// ends the process.
		/// </summary>
		void DisplayUsage()
		{
			String nl = Environment.NewLine;
			string usage =  @" ifxnmpcfg [options]         " + nl +
				"                             " + nl +
				" options:                    " + nl +
				"   -level  <LEVEL>     Specifies the level of the provider."+
				"Default is 3.0.0 (ex: 3.0.0 etc,  or all) " + nl +
				"   -ifxpath<PRIRERIADIR>   (Mandatory) Specifies the location of the PRIRERIADIR. (ex: \"C:\\CSDK\").  " + nl +
				"                        This directory MUST exist. " + nl +
				"   -register           (Default) Registers the provider." + nl +
				"   -unregister          Unregisters the provider for the given level." + nl +
				"   -silent              Silent mode. " + nl +
				"   -v[erbose]           Verbose mode. " + nl +
				"   -logfile <LOGFILE>   Specifies the file to log the outputs." + nl +
				"   -info                Displays current configuration. " + nl +
				"   -?|help              Displays this usage text." + nl +   
				" " + nl +
				" " + nl +
				"Examples: " + nl +
				"  1. Register the 3.0.0 (GA specific) level of the provider specifying " + nl +
				"     the PRIRERIADIR :" + nl +
				"                                      " + nl +
				"      ifxnmpcfg -register -level 3.0.0 -ifxpath c:\\CSDK" + nl +
				"                                                                           " + nl +
				"  2. Unregister the 3.0.0  level of the provider: " + nl +
				"                                                               " + nl +
				"      ifxnmpcfg -unregister -level 3.0.0                       " + nl +
				"                                                               " + nl +
				"  3. Unregister all providers (used when uninstalling all Prireria from the system) " + nl +
				"                                                               " + nl +
				"      ifxnmpcfg -unregister -level all                         " ;

			Console.WriteLine(usage);
			Console.WriteLine();
			ProgramExit(EXITRC.EXIT_DISPLAYED_USAGE);
		}
		/// <summary>
		/// Reads options in order, so a later option overrides an earlier one, for example
		/// -register after -unregister. Options match by prefix and ignoring case after the dash,
		/// and are tested in the order below. An argument that does not start with '-', or an
		/// unknown option, shows usage and exits. After the loop it checks the level, opens the log
		/// file and checks -ifxpath.
		/// </summary>
		void ProcessArgs(string[] rgArgs)
		{
			// rgArgs has had the command (this program) sliced off already
			string flag = string.Empty;
			string logfile = string.Empty;
			string ifxpath = string.Empty;
			Log("Process command line arguments");

			try 
			{
			for (int i = 0; i < rgArgs.Length; i++)
			{
				if (rgArgs[i].StartsWith("-"))  // if it starts with a "-",
				{
					// Example: "-Verbose" becomes "verbose", which matches the "v" branch. Any
					// option starting with v counts as verbose.
					flag = rgArgs[i].Substring(1).ToLower();  // check for the command

					if (flag.StartsWith("register"))
					{
						_bRegister = true;
					}
					else if ( flag.StartsWith("unregister"))
					{
						_bRegister = false;
					}
					else if ( flag.StartsWith("nosave"))
					{
						_bSave = false;
					}
					else if ( flag.StartsWith("level"))
					{
						// the next argument should be the client driver level
						try 
						{
							// When -level is the last argument the index is out of range. The
							// exception is caught, usage is shown and the process exits.
							string level = rgArgs[i+1];
							if (level != null)
							{
								_FPLevel = level;
								i++;
							}
						}
						catch (Exception )
						{
							Log(flag + " needs to be followed by the provider level.");
							DisplayUsage();
						}
					}
					else if (flag.StartsWith("silent"))
					{
						// Besides keeping the console quiet, this makes level errors below only
						// logged instead of ending the run.
						_bSilent = true;
						_bSilentSpecifiedExplictly = true;
					}
					else if (flag.StartsWith("v"))
					{
						_bSilent = false;
					}
					// the next argument can optionally be the path to the client driver source...
					else if ( flag.StartsWith("ifxpath"))
					{
						// the next argument should be the client driver location
						try 
						{
							string client = rgArgs[i+1];
							if (client != null)
							{
								i++;
								ifxpath = client;
							}
						}
						catch (Exception )
						{
							Log(flag + " needs to be followed by the location of the SQLLIB");
							DisplayUsage();
						}
					}
					else if ( flag.StartsWith("info"))
					{
						// -info clears registration, so ProcessArgs skips the level checks and
						// ignores -ifxpath.
						_bSilent = false;
						_bDisplayInfo = true;
						_bRegister = false;
					}
					else if (flag.StartsWith("log"))
					{
						// get the next argument for the filename
						string lf = rgArgs[i+1];
						// Unlike -level and -ifxpath, a missing file name after -log is not caught
						// here. The outer handler logs the exception and rethrows it, and Main
						// then exits with EXIT_UNKNOWN_ERROR.
						if (lf != null)
						{
							logfile = lf;
							i++;
						}
					}
					else if (flag.StartsWith("break"))
					{
						// Stops in an attached debugger. It does not change any setting.
						System.Diagnostics.Debugger.Break();
					}
					else if (flag.StartsWith("?") || flag.StartsWith("h") )
					{
							// Display Usage
							DisplayUsage();
					}
					else
					{
						// unknown flag...
						DisplayUsage();
					}
				}
				else
				{
					DisplayUsage();
				}

			} //end for loop
			}
			catch (Exception ex) 
			{

			// Logged before the log file exists, so this reaches only the console and only in
			// verbose mode.
			Log(ex.ToString());
			throw ex;

			}
			// Level checks apply to register and unregister runs. An -info run keeps whatever
			// level was given, unchecked.
			if (_bDisplayInfo == false)
			{
				if ( _FPLevel == null || _FPLevel == string.Empty )
				{
					_FPLevel = "3.0.0"; // assume it's 3.0.0
					Log("The  argument, -level, was not specified. Defaulting to 3.0.0");
				}
				else 
				{
					_FPLevel = _FPLevel.Trim();
					// Special case: if _FPLevel is 'all', then remove all providers we can find
					if (_FPLevel.ToLower().StartsWith("all") )
					{
						// "all" with -unregister turns on the remove-all mode. With registration,
						// a silent run only logs the problem and goes on with the level "all", and
						// an interactive run shows usage and exits.
						if ( _bRegister == false)
							_bUninstallAll = true;
						else if (_bSilentSpecifiedExplictly)
						{
							Log("The level 'ALL' specified is only valid when used with -unregister");
						}
						else 
						{
							// interactive mode, provide output			
							Console.WriteLine("ERROR: The level 'ALL' specified is only valid when used with -unregister");
							Console.WriteLine();
							DisplayUsage();

						}

					} 
					else if (_FPLevel.ToLower().StartsWith("none"))
					{
						// Actually should never get here
					} 
					else
					{
						// Ensure there are 2 level dots in name
						//    3.0.0
						int count=0;
						// Counts dots. Example: "3.0.0" has 2 and passes. "3.0" has 1 and is
						// rejected: a silent run only logs it and goes on with that level, and an
						// interactive run shows usage and exits.
						for(int i=0; i < _FPLevel.Length; i ++)
						{
							if (_FPLevel[i] == '.')
								count++;
						}
						if (count != 2)
						{
							if ( _bSilentSpecifiedExplictly == false) 
							{
								Console.WriteLine("ERROR: The level specified is not a valid release level (eg. 3.0.0)");
								Console.WriteLine();
								DisplayUsage();
							}
							else 
							{
								Log("The level specified is not a valid release level (eg. 3.0.0)");
							}
						}
					}
				}
			}
			if (logfile != null && logfile != string.Empty)
			{
				try 
				{
					// Opened only after all options are read, so messages logged while parsing are
					// not in the file. It is also opened after the level checks, so their messages
					// miss the file too. Failure to create the file ends the process.
					_LogWriter = new StreamWriter(logfile);
					_LogWriter.AutoFlush = true;
					_LogWriter.WriteLine("Start " + DateTime.Now);
				}
				catch (Exception e )
				{
					Log(e.ToString());
					ProgramExit(EXITRC.EXIT_UNABLE_TO_WRITE_TO_LOGILE);
				}
			}

			// -ifxpath is applied only when registering and only if the folder exists. A missing
			// folder ends the process, while for unregister or -info the path is ignored without a
			// message.
			if (_bRegister && ifxpath != null && ifxpath != string.Empty)
			{
				DirectoryInfo dir = new DirectoryInfo(ifxpath);
				if (dir.Exists)
				{
					_PRIRERIADIR = ifxpath;
				}
				else
				{
					Log("The IFXPATH specified, " + ifxpath + ", does not exist");
					ProgramExit(EXITRC.EXIT_INVALID_PRIRERIADIR_SPECIFIED);
				}
			}

		} // end of ProcessArgs()
		#region LocalTestingStuff
			/// <summary>
			/// When set, AnalyzeMachine reads the 2.0 and 4.0 machine.config files from this local
			/// folder tree instead of the registry install root.
			/// </summary>
			static string LocalTesting = null;
		#endregion
	}
}
