/*
 * Wraps the runtime's AssemblyDependencyResolver so that code compiled for .NET 4.8 can use it
 * when running on .NET Core. The type is looked up in the core library. Both resolve methods are
 * found by reflection, and one resolver instance is bound to the given component path. Each public
 * call goes through a delegate that runs MethodInfo.Invoke on that instance.
 */
using System;
using System.Reflection;

namespace JetBrains.Launcher.Msil;

/// <summary>
/// Adapter for AssemblyDependencyResolver API accessible from .NET 4.8, calling a copy of API defined in .NET Core 3.1.
/// </summary>
internal class AssemblyDependencyResolverProxy
{
  private readonly Func<AssemblyName, string> myResolveAssemblyToPath;
  private readonly Func<string, string> myResolveUnmanagedDllToPath;

  public AssemblyDependencyResolverProxy(string componentAssemblyPath)
  {
    // Passing true for throwOnError makes this throw a TypeLoadException on a runtime that lacks
    // the type, instead of returning null.
    var type = typeof(Assembly).Assembly.GetType("System.Runtime.Loader.AssemblyDependencyResolver", true);
    var remoteResolveAssemblyToPath = type.GetMethod("ResolveAssemblyToPath", BindingFlags.Instance | BindingFlags.Public,
                                        null, [typeof(AssemblyName)], null)
                                      ?? throw new InvalidOperationException("Cannot find AssemblyDependencyResolver.ResolveAssemblyToPath.");
    var remoteResolveUnmanagedDllToPath = type.GetMethod("ResolveUnmanagedDllToPath", BindingFlags.Instance | BindingFlags.Public,
                                         null, [typeof(string)], null)
                                       ?? throw new InvalidOperationException("Cannot find AssemblyDependencyResolver.ResolveUnmanagedDllToPath.");

    // The runtime's constructor reads the dependency description of the component at
    // componentAssemblyPath. The path is therefore fixed for this proxy's whole lifetime.
    var proxyObject = Activator.CreateInstance(type, componentAssemblyPath);
    myResolveAssemblyToPath = an => (string)remoteResolveAssemblyToPath.Invoke(proxyObject, [an]);
    myResolveUnmanagedDllToPath = udn => (string)remoteResolveUnmanagedDllToPath.Invoke(proxyObject, [udn]);
  }


  /// <summary>
  /// A null result means the resolver has no path for the name. EntrywayLoadContext treats null as
  /// the signal to fall back to its own probing.
  /// </summary>
  public string ResolveAssemblyToPath(AssemblyName assemblyName) => myResolveAssemblyToPath(assemblyName);

  public string ResolveUnmanagedDllToPath(string unmanagedDllName) => myResolveUnmanagedDllToPath(unmanagedDllName);
}
