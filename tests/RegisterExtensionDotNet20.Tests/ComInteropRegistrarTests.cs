/*
 * Each test runs the built program under mono as a child process, with HOME and MONO_REGISTRY_PATH
 * pointed at a fresh temporary folder, so Mono's file-backed registry is written there and nowhere
 * else. The tests then inspect the folders and values.xml files left in that folder. Sample is the
 * one class meant for registration, because the assembly-level ComVisible(false) excludes the test
 * class. Sample's register and unregister functions create and delete a SampleMark key, which
 * shows that they ran. Dispose deletes each test's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

[assembly: ComVisible(false)]

namespace RegisterExtension.Tests
{
	// The extension that the tests register; its functions leave a mark in the registry.
	[ComVisible(true), Guid("5a3e1c2b-7d4f-4e8a-9b6c-0f1e2d3c4b5a")]
	public class Sample
	{
		[ComRegisterFunction]
		static void Register(Type type)
		{
			Assert.NotNull(type);	// needs xunit.assert.dll, which the program must find
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("SampleMark"))
				key.SetValue("", type.FullName);
		}

		[ComUnregisterFunction]
		static void Unregister(Type type)
		{
			Registry.ClassesRoot.DeleteSubKey("SampleMark");
		}
	}

	// Each test runs the program as its users do, with a registry of its own.
	public class ComInteropRegistrarTests : IDisposable
	{
		static readonly string Bin		= AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Program	= Path.Combine(Bin, "RegisterExtensionDotNet20.exe");
		static readonly string Sample	= Path.Combine(Bin, "RegisterExtensionDotNet20.Tests.dll");
		/// <summary>
		/// Key paths are written in lower case with forward slashes, the way the tests find them as
		/// folders under the registry root, as with samplemark and registerextension.tests.sample
		/// below.
		/// </summary>
		const string Clsid				= "clsid/{5a3e1c2b-7d4f-4e8a-9b6c-0f1e2d3c4b5a}";
		readonly string registry		= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			Directory.Delete(registry, true);
		}

		string Run(string program, params string[] args)
		{
			// Each argument is wrapped in quotes so that temporary paths containing spaces stay
			// single arguments.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" \"" + string.Join("\" \"", args) + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["HOME"] = registry;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			using (Process process = Process.Start(start))
			{
				// Output is read to the end before WaitForExit, so the child cannot block on a
				// full output pipe while this process waits for it.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		string ClassesRoot(string key)
		{
			return Path.Combine(registry, "ClassesRoot", key);
		}

		string CodeBase()
		{
			// Returns the whole values.xml of InprocServer32. Callers look for the expected URI
			// followed by "<", so the CodeBase value must end exactly there, and a longer path
			// with the same prefix does not match.
			return File.ReadAllText(ClassesRoot(Clsid + "/inprocserver32/values.xml"));
		}

		string Copy(string file, string folder)
		{
			// Copies go under the test's own folder, so Dispose removes them along with the
			// registry.
			string copy = Path.Combine(Directory.CreateDirectory(Path.Combine(registry, folder)).FullName, Path.GetFileName(file));
			File.Copy(file, copy);
			return copy;
		}

		[Fact]
		public void RegistersBareFileNameFromProgramFolderWithCodeBase()
		{
			// A bare file name is looked up in the program's folder, so the CodeBase must be the
			// full URI of the test DLL in Bin.
			Assert.Contains("Assembly registered for COM Interop", Run(Program, "RegisterExtensionDotNet20.Tests.dll"));
			Assert.Contains(new Uri(Sample).AbsoluteUri + "<", CodeBase());
			Assert.True(File.Exists(ClassesRoot("samplemark/values.xml")));
		}

		[Fact]
		public void UnregisterRemovesKeysAndCallsUnregisterFunction()
		{
			Run(Program, Sample);
			Assert.Contains("Assembly unregistered from COM Interop", Run(Program, "-u", Sample));
			Assert.False(Directory.Exists(ClassesRoot(Clsid)));
			Assert.False(Directory.Exists(ClassesRoot("registerextension.tests.sample")));
			Assert.False(Directory.Exists(ClassesRoot("samplemark")));
		}

		[Fact]
		public void ObjPathIsTakenToBinUnlessNoFixup()
		{
			// a/obj/Debug is expected to map to a/bin/Debug, and b/obj/Release to b/bin, where
			// only b/bin exists. With -nofixup the obj path is kept.
			string obj = Copy(Sample, "a/obj/Debug");
			string bin = Copy(Sample, "a/bin/Debug");
			Run(Program, obj);
			Assert.Contains(new Uri(bin).AbsoluteUri + "<", CodeBase());
			Run(Program, "-nofixup", obj);
			Assert.Contains(new Uri(obj).AbsoluteUri + "<", CodeBase());
			bin = Copy(Sample, "b/bin");
			Run(Program, Copy(Sample, "b/obj/Release"));
			Assert.Contains(new Uri(bin).AbsoluteUri + "<", CodeBase());
		}

		[Fact]
		public void SkipsRuntimeDllsAndReportsFailuresThenGoesOn()
		{
			string missing = Path.Combine(registry, "missing.dll");
			// Each file gets its own block and processing goes on after a failure. The
			// EZShellExtensions DLL is only announced, with no result line.
			Assert.Equal("\nProcessing file : " + Path.Combine(Bin, "LogicNP.EZShellExtensions.dll") + "\n"
				+ "\nProcessing file : " + missing + "\nFile not found\n"
				+ "\nProcessing file : " + Program + "\nCOM Interop registeration of assembly failed!\n"
				+ "\nProcessing file : " + Sample + "\nAssembly registered for COM Interop\n",
				Run(Program, "LogicNP.EZShellExtensions.dll", missing, Program, Sample));
		}

		[Fact]
		public void FindsDependenciesInEZShellExtensionsInstallDir()
		{
			// Because HOME points at the test folder, this fakes the CurrentUser key with
			// InstallDir set to Bin. A copy of the program in another folder can then still load
			// the DLLs it depends on from there.
			string key = Path.Combine(registry, ".mono/registry/CurrentUser/software/logicnpsoftware/ezshellextensions.net");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"InstallDir\" type=\"string\">" + Bin + "</value></values>");
			Assert.Contains("Assembly registered for COM Interop", Run(Copy(Program, "program"), Copy(Sample, "sample")));
		}
	}
}
