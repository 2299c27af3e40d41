/*
 * Loads the app assembly named by the first argument and runs its entry point with the remaining
 * arguments, returning its exit code. Extra folders come from the packages file named by an
 * environment variable. On .NET they feed a load context made for the app. On .NET Framework they
 * are stored in app domain data, which the pushed resolver reads. Any failure is logged and then
 * rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.DataFlow;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Launcher.Msil;

internal static class Program
{
  public static int Main(string[] args)
  {
    if (args.Length == 0)
    {
      Console.Error.WriteLine("Usage: JetBrains.Launcher.Msil.exe <app assembly> [app arguments...]");
      // Exit code 2 marks a usage error, returned before any app is loaded.
      return 2;
    }

    try
    {
      var appPath = Path.GetFullPath(args[0]);
      var appArgs = args.Skip(1).ToArray();
      var folders = AdditionalDeployedPackages.TryGetAdditionalFoldersFromEnvVar(new CEnvironment())?.ToArray() ?? [];

      // On .NET the app gets a load context of its own, on .NET Framework the app domain's resolver serves it.
      if (typeof(object).Assembly.GetType("System.Runtime.Loader.AssemblyLoadContext") != null)
      {
        var context = new EntrywayLoadContext(appPath, folders);
        using (context.EnterContextualReflection())
          return RunEntryPoint(context.LoadFromAssemblyPath(appPath), appArgs);
      }

      // The ??= keeps folders already stored in the domain; each path is URI-escaped before
      // joining with spaces, so a space inside a path like "sample lib" is not read as a
      // separator.
      AppDomainDataStore.AppDomains.Current.Data[AppDomainDataStore.Key.FoldersWithLoadableAssemblies] ??= string.Join(" ", folders.Select(Uri.EscapeDataString));
      using (AssemblyResolverHelper.PushAssemblyResolverForLauncherKnownLoadableFolders())
        return RunEntryPoint(Assembly.LoadFrom(appPath), appArgs);
    }
    catch (Exception ex)
    {
      LogHelpers.Error(ex, $"Launching {StringUtil.QuoteIfNeeded(args[0])} failed.");
      throw;
    }
  }

  private static int RunEntryPoint(Assembly app, string[] args)
  {
    var entryPoint = app.EntryPoint ?? throw new InvalidOperationException($"The assembly {app.FullName} has no entry point.");
    // A Main(string[]) gets the arguments wrapped as its single parameter; a parameterless Main
    // gets null.
    var result = entryPoint.Invoke(null, entryPoint.GetParameters().Length == 0 ? null : [args]);
    // A void entry point returns null here, which gives exit code 0.
    return result is int exitCode ? exitCode : 0;
  }
}
