using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace JetBrains.Launcher.Msil;

internal class EntrywayLoadContext : AssemblyLoadContextProxy
{
  private readonly AssemblyDependencyResolverProxy myResolver;
  private readonly string[] myAdditionalProbingPaths;
  private readonly HashSet<string> myTrustedPlatformAssemblyNames;

  /// <summary>
  /// Tried in this order within each probing folder, so Foo.ni.dll is chosen over Foo.dll.
  /// </summary>
  private static readonly string[] ourManagedExt =
  [
    ".ni.dll", ".dll", ".ni.exe", ".exe"
  ];


  /// <summary>
  /// A null additionalProbingPaths is treated as empty.
  /// </summary>
  public EntrywayLoadContext(string appPath, string[] additionalProbingPaths)
    : base("Entryway")
  {
    myResolver = new AssemblyDependencyResolverProxy(appPath);
    myAdditionalProbingPaths = additionalProbingPaths ?? [];
    myTrustedPlatformAssemblyNames = [];

    // Get list of assembly names from TPA.
    // CoreCLR pre-loads all assemblies from TPA into DefaultAssemblyLoadContext, hence
    // requests for those assemblies should be served by that context.
    if (AppContextProxy.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string tpaStr)
    {
      // Keeps only file names without extension, e.g. /x/System.Runtime.dll gives System.Runtime.
      // The set and its lookup are case-sensitive.
      foreach (var path in tpaStr.Split(Path.PathSeparator))
        myTrustedPlatformAssemblyNames.Add(Path.GetFileNameWithoutExtension(path));
    }
  }


  /// <summary>
  /// This method specifically does not follow base semantic in the way, that if it returns null, AssemblyResolve event won't be triggered
  /// and resolution from other assembly load contexts won't be tried.
  /// </summary>
  protected override Assembly Load(AssemblyName assemblyName)
  {
    var path = myResolver.ResolveAssemblyToPath(assemblyName);

    if (path == null)
    {
      // If this assembly name is among those TPA contains, than
      // return null so that it's probed by other LoadContext instances
      // So that the respective global one can resolve it among other Trusted Platform Assemblies
      if(myTrustedPlatformAssemblyNames.Contains(assemblyName.Name))
      {
        return null;
      }

      // This app-local resolver is unaware of Deployed Package API and behaves as usual CoreCLR AppLocal resolver for us - that is, tuned for the startup assembly. 
      // It simply pounds on probing with a single extension list for all this variety of the plugin folders we have.
      // So we supplement bits of CoreCLR AppLocal resolution by manual probing.
      foreach (var otherPath in myAdditionalProbingPaths)
      {
        // The first folder holding any match wins, and within a folder the first extension in
        // ourManagedExt wins.
        foreach (var ext in ourManagedExt)
        {
          var subPath = Path.Combine(otherPath, assemblyName.Name + ext);
          if (File.Exists(subPath))
          {
            path = subPath;
            break;
          }
        }

        if (path != null)
          break;
      }
    }

    return path == null ? null : LoadFromAssemblyPath(path);
  }


  /// <summary>
  /// This method specifically does not follow base semantic in the way, that if it return null, AssemblyResolve and ResourceResolve events won't be triggered
  /// and resolution from other assembly load contexts won't be tried.
  /// </summary>
  protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
  {
    var path = myResolver.ResolveUnmanagedDllToPath(unmanagedDllName);

    return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
  }
}
