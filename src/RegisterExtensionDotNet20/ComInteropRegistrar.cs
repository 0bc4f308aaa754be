/*
 * Registers or unregisters .NET assemblies for COM interop from the command line. Main first hooks
 * assembly resolution. It then parses the arguments into static flags and a file list, and builds
 * the skip list and the dependency search directories. Each file is then handled in order: names
 * on the skip list are ignored and missing files are reported. Any other file may first be
 * redirected from an obj output folder to its bin folder, and RegistrationServices then registers
 * or unregisters it. Because state lives in static collections, InitCodeBases must run after
 * ProcessArguments has filled files.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegisterExtension
{
	class ComInteropRegistrar
	{
		static bool				install;
		static bool				useCodeBase;
		static bool				noFixup;
		static StringCollection files			= new StringCollection();
		static StringCollection codeBases		= new StringCollection();
		static StringCollection	knownFiles		= new StringCollection();


		static void RegasmAssembly(string assembly)
		{
			try
			{
				RegistrationServices regasm			= new RegistrationServices();
				Assembly			 asm			= Assembly.LoadFrom(assembly);
				// SetCodeBase records the assembly's file location in the registration;
				// ProcessArguments always sets useCodeBase to true, so this flag is always chosen.
				AssemblyRegistrationFlags flags	= useCodeBase ? AssemblyRegistrationFlags.SetCodeBase : AssemblyRegistrationFlags.None;
				bool result							= regasm.RegisterAssembly(asm, flags);
				if (result)
				{
					Console.WriteLine("Assembly registered for COM Interop");
				}
				else
				{
					Console.WriteLine("COM Interop registeration of assembly failed!");
				}
			}
			catch (Exception ex)
			{
				// The exception is only printed, so Main carries on with the next file.
				Console.WriteLine("COM Interop registeration of assembly failed!" + ex.ToString());
			}
		}


		static void UnRegasmAssembly(string assembly)
		{
			try
			{
				RegistrationServices regasm		= new RegistrationServices();
				Assembly			 asm		= Assembly.LoadFrom(assembly);
				bool result						= regasm.UnregisterAssembly(asm);
				if (result)
				{
					Console.WriteLine("Assembly unregistered from COM Interop");
				}
				else
				{
					Console.WriteLine("COM Interop unregisteration of assembly failed!");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("COM Interop unregisteration of assembly failed!" + ex.ToString());
			}
		}


		static Assembly MyResolveEventHandler(object sender, ResolveEventArgs e)
		{
			Assembly asm = null;
			string[] parts = e.Name.Split(new char[]{','});
			string fileName = parts[0] + ".dll";
			foreach (string codeBase in codeBases)
			{
				string assemblyPath = Path.Combine(codeBase, fileName);
				try
				{
					if (File.Exists(assemblyPath))
						asm = Assembly.LoadFrom(assemblyPath);
				}
				catch
				{
				}
				if (asm != null)
					return asm;
			}
			return null;
		}


		/// <summary>
		/// Returns null when the per-user key or its InstallDir value is missing, or when the value
		/// is not a string.
		/// </summary>
		static string GetEZNSEInstallDir()
		{
			string dir = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LogicNPSoftware\EZNamespaceExtensions.Net"))
			{
				if (key != null)
					dir = key.GetValue("InstallDir") as string;
			}
			return dir;
		}


		static string GetEZSEInstallDir()
		{
			string dir = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LogicNPSoftware\EZShellExtensions.Net"))
			{
				if (key != null)
					dir = key.GetValue("InstallDir") as string;
			}
			return dir;
		}


		/// <summary>
		/// Directories of the listed files come first, followed by the two install directories when
		/// they are recorded; duplicates are skipped using a case-sensitive comparison.
		/// </summary>
		static void InitCodeBases()
		{
			foreach (string fileName in files)
			{
				string codeBase = Path.GetDirectoryName(fileName);
				if (!codeBases.Contains(codeBase))
					codeBases.Add(codeBase);
			}
			string dir = GetEZNSEInstallDir();
			if ((dir != null) && !codeBases.Contains(dir))
				codeBases.Add(dir);
			dir = GetEZSEInstallDir();
			if ((dir != null) && !codeBases.Contains(dir))
				codeBases.Add(dir);
		}


		/// <summary>
		/// Defaults to installing with fixup. Switches match case-insensitively, and the last -i or
		/// -u wins. A bare name such as "a.dll" becomes StartupPath\a.dll, while a path that has a
		/// directory part is kept as given.
		/// </summary>
		static void ProcessArguments(string[] args)
		{
			useCodeBase = true;
			install = true;
			noFixup = false;
			foreach (string arg in args)
			{
				string s = arg.ToLower();
				if (s == "-i")
				{
					install = true;
				}
				else if (s == "-u")
				{
					install = false;
				}
				else if (s == "-nofixup")
				{
					noFixup = true;
				}
				else
				{
					string path = Path.GetDirectoryName(arg);
					if ((path == null) || (path == string.Empty))
					{
						path = Path.Combine(Application.StartupPath, arg);
						files.Add(path);
					}
					else
					{
						files.Add(arg);
					}
				}
			}
		}


		/// <summary>
		/// Maps C:\p\obj\Debug\x.dll to C:\p\bin\Debug\x.dll, or to C:\p\bin\x.dll when the first
		/// path doesn't exist; the fallback is not checked. Paths whose grandparent folder is not
		/// obj come back unchanged.
		/// </summary>
		static string FixupPath(string path)
		{
			string assembly = path;
			string fileName = Path.GetFileName(assembly);
			string dir = Path.GetDirectoryName(assembly);
			string config = Path.GetFileName(dir);
			dir = Path.GetDirectoryName(dir);
			string intermediateFolder = Path.GetFileName(dir);
			if ((intermediateFolder != null) && (intermediateFolder.ToLower() == "obj"))
			{
				dir = Path.GetDirectoryName(dir);
				assembly = Path.Combine(dir, "bin");
				assembly = Path.Combine(assembly, config);
				assembly = Path.Combine(assembly, fileName);
				if (!File.Exists(assembly))
				{
					assembly = Path.Combine(dir, "bin");
					assembly = Path.Combine(assembly, fileName);
				}
			}
			return assembly;
		}


		static void InitKnownFiles()
		{
			knownFiles.Add("logicnp.eznamespaceextensions.dll");
			knownFiles.Add("logicnp.ezshellextensions.dll");
			knownFiles.Add("logicnp.ezshellextensions20.dll");
			knownFiles.Add("logicnp.propsheetextensionhelper.dll");
		}


		/// <summary>
		/// Only the lowercased file name is compared, so a listed name is skipped whatever
		/// directory it sits in.
		/// </summary>
		static bool IsKnownFile(string assembly)
		{
			string file = Path.GetFileName(assembly);
			return knownFiles.Contains(file.ToLower());
		}


		[STAThread]
		static void Main(string[] args)
		{
			// Hooked before any assembly is loaded, so that dependencies of the assemblies being
			// registered can be found in the code bases.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
			ProcessArguments(args);
			InitKnownFiles();
			InitCodeBases();
			foreach (string fileName in files)
			{
				string assembly = fileName;
				Console.WriteLine("\nProcessing file : " + assembly);
				if (IsKnownFile(assembly))
				{
					// known files are ignored
				}
				else if (!File.Exists(assembly))
				{
					Console.WriteLine("File not found");
				}
				else
				{
					if (!noFixup)
						assembly = FixupPath(assembly);
					if (install)
					{
						RegasmAssembly(assembly);
					}
					else
					{
						UnRegasmAssembly(assembly);
					}
				}
			}
		}
	}
}
