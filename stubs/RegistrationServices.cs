// Stand-in for the Windows-only System.Runtime.InteropServices.RegistrationServices, which Mono
// leaves unimplemented. The build compiles it into the program only where it is not on Windows.
// Like regasm, it writes the COM keys of an assembly's classes through Microsoft.Win32.Registry
// and calls their [ComRegisterFunction] and [ComUnregisterFunction] methods.
using System.Collections;
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	/// <summary>
	/// Registers or unregisters each public, non-abstract, non-generic, COM-visible class that has
	/// a parameterless constructor: registration writes its CLSID and ProgId keys under
	/// ClassesRoot, then calls its static register function, while unregistration calls the
	/// unregister function first and then deletes both key trees. Both return true only when at
	/// least one such class was found.
	/// </summary>
	class RegistrationServices
	{
		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			ArrayList types = ComTypes(assembly);
			foreach (Type type in types)
			{
				string progId = ProgId(type);
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsid(type)))
				using (RegistryKey server = key.CreateSubKey("InprocServer32"))
				using (RegistryKey progIdKey = key.CreateSubKey("ProgId"))
				{
					key.SetValue("", type.FullName);
					progIdKey.SetValue("", progId);
					server.SetValue("", "mscoree.dll");
					server.SetValue("ThreadingModel", "Both");
					server.SetValue("Class", type.FullName);
					server.SetValue("Assembly", assembly.FullName);
					server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
					if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
						server.SetValue("CodeBase", assembly.CodeBase);
				}
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID"))
					key.SetValue("", Clsid(type));
				CallUserFunction(type, typeof(ComRegisterFunctionAttribute));
			}
			return types.Count > 0;
		}


		public bool UnregisterAssembly(Assembly assembly)
		{
			ArrayList types = ComTypes(assembly);
			foreach (Type type in types)
			{
				CallUserFunction(type, typeof(ComUnregisterFunctionAttribute));
				Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid(type), false);
				Registry.ClassesRoot.DeleteSubKeyTree(ProgId(type), false);
			}
			return types.Count > 0;
		}


		static ArrayList ComTypes(Assembly assembly)
		{
			ArrayList types = new ArrayList();
			foreach (Type type in assembly.GetTypes())
			{
				if (type.IsPublic && type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition
					&& (type.GetConstructor(Type.EmptyTypes) != null) && IsComVisible(type))
					types.Add(type);
			}
			return types;
		}


		static bool IsComVisible(Type type)
		{
			ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false);
			if (visible == null)
				visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
			return (visible == null) || visible.Value;
		}


		static string Clsid(Type type)
		{
			return type.GUID.ToString("B").ToUpper();
		}


		static string ProgId(Type type)
		{
			ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
			return (progId != null) ? progId.Value : type.FullName;
		}


		static void CallUserFunction(Type type, Type attribute)
		{
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (method.IsDefined(attribute, false))
					method.Invoke(null, new object[] { type });
			}
		}
	}
}
