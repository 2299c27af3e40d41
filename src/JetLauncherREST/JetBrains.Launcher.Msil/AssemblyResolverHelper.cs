/*
 * Installs an extra AssemblyResolve handler for the current app domain. The handler uses folders
 * listed in app-domain data under FoldersWithLoadableAssemblies. The value is split on spaces and
 * URI-unescaped, and every file with a module extension in those folders is indexed by simple file
 * name. When a resolve event arrives, the requested name's simple name is looked up and the mapped
 * file is loaded. The returned disposable removes the handler. Null is returned, and no handler is
 * installed, when the data is missing or no matching files are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using JetBrains.Util;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Launcher.Msil.BorrowFromShell;

namespace JetBrains.Launcher.Msil;

internal static class AssemblyResolverHelper
{
  /// <summary>
  /// Subscribes the handler when constructed and unsubscribes it on the first Dispose.
  /// </summary>
  private sealed class AssemblyResolveBracket : IDisposable
  {
    private ResolveEventHandler? myHandler;

    public AssemblyResolveBracket(ResolveEventHandler handler)
    {
      AppDomain.CurrentDomain.AssemblyResolve += handler;
      myHandler = handler;
    }

    void IDisposable.Dispose()
    {
      // The exchange makes repeated or concurrent Dispose calls unsubscribe at most once, because
      // only the call that still sees the handler removes it.
      var value = Interlocked.Exchange(ref myHandler, null);
      if (value != null)
        AppDomain.CurrentDomain.AssemblyResolve -= value;
    }
  }


  /// <summary>
  /// Add to the current app domain an assembly resolver that is specific to dotnet-launcher:
  /// it uses additional probing sources.
  /// </summary>
  public static IDisposable? PushAssemblyResolverForLauncherKnownLoadableFolders()
  {
    var value = AppDomainDataStore.AppDomains.Current.Data[AppDomainDataStore.Key.FoldersWithLoadableAssemblies];

    if (value == null || value.Length <= 0)
    {
      LogHelpers.Verbose($"Not setting up a launcher-level assembly resolver because there is no {nameof(AppDomainDataStore.Key.FoldersWithLoadableAssemblies)} data.");
      return null;
    }

    // Folder paths are space-separated, with each one URI-escaped, so spaces inside a path
    // survive. For example, "C:/My%20Dir C:/Other" yields "C:/My Dir" and "C:/Other". A double
    // space yields an empty entry, which fails enumeration and is skipped.
    var dirsWithAssemblies = value
            .Split(' ')
            .Select(Uri.UnescapeDataString)
            .ToArray();

    LogHelpers.Verbose($"Setting up a launcher-level assembly resolver for {dirsWithAssemblies.Length:N0} dirs: {string.Join(", ", dirsWithAssemblies.Select(s => StringUtil.QuoteIfNeeded(s)))} data.");

    var mapSimpleNameToFilePath = CollectSimpleNamesFromFolders(dirsWithAssemblies);
    if (mapSimpleNameToFilePath.Count == 0)
    {
      LogHelpers.Verbose($"Refused setting up a launcher-level assembly resolver because within {dirsWithAssemblies.Length:N0} " +
        "dirs no potential assembly files were found.");
      // With no assemblies there will be no successful assembly resolve events so no point in setting up an assembly resolver event bracket.
      return null;
    }

    LogHelpers.Verbose($"Found {mapSimpleNameToFilePath.Count:N0} potential assembly file simple names for the resolver map.");

    // Matches by simple name only, case-insensitively. Any failure, including an unparsable
    // requested name (logged as "<ERROR>"), is logged and turned into null so that resolution can
    // continue elsewhere.
    Assembly HandleResolve(object sender, ResolveEventArgs args)
    {
      var parsedSimpleNameString = "<ERROR>";
      try
      {
        parsedSimpleNameString = new AssemblyName(args.Name).Name;
        if (mapSimpleNameToFilePath.TryGetValue(parsedSimpleNameString, out var path))
        {
          LogHelpers.Verbose($"Launcher-level assembly resolver resolve event for {StringUtil.QuoteIfNeeded(args.Name)}, " +
            $"parsed for simple name as {StringUtil.QuoteIfNeeded(parsedSimpleNameString)}, got file path {StringUtil.QuoteIfNeeded(path)}, loading.");

          // The requested version and public key are not compared with the file. Whatever file is
          // mapped to the simple name is loaded.
          var assembly = Assembly.LoadFrom(path);
          LogHelpers.Verbose($"Loaded OK as {StringUtil.QuoteIfNeeded(assembly.FullName)}.");

          return assembly;
        }

        LogHelpers.Verbose($"Launcher-level assembly resolver resolve event for {StringUtil.QuoteIfNeeded(args.Name)}, " +
          $"parsed for simple name as {StringUtil.QuoteIfNeeded(parsedSimpleNameString)}, no files for this name in the map.");
        return null;
      }
      catch(Exception ex)
      {
        var renderedException = ExceptionRenderer.RenderException(ex, null);
        LogHelpers.Verbose($"Launcher-level assembly resolver resolve event for {StringUtil.QuoteIfNeeded(args.Name)}, " +
          $"parsed for simple name as {StringUtil.QuoteIfNeeded(parsedSimpleNameString)}, FAILED with {renderedException.Message}.");
        LogHelpers.Verbose(renderedException.FullText);
        return null;
      }
    }

    // The map is captured once here, so files added to the folders later are not seen by this
    // handler.
    return new AssemblyResolveBracket(HandleResolve);
  }

  private static Dictionary<string, string> CollectSimpleNamesFromFolders(string[] dirsWithAssemblies)
  {
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var fileExtensionsOfModules = AssemblyNameExtensions.AllPossibleExtensionsForModules;
    var extensionCount = fileExtensionsOfModules.Length;

    foreach (var dir in dirsWithAssemblies)
    {
      // A folder that is missing, inaccessible or has an invalid path throws during enumeration
      // and is skipped as a whole.
      try
      {
        foreach (var filePath in Directory.EnumerateFiles(dir))
        {
          var fileExtension = Path.GetExtension(filePath);
          // Counts down from the last extension and stops at the first match. Each file is
          // therefore recorded at most once.
          for (var i = extensionCount; i-- > 0; )
          {
            var extension = fileExtensionsOfModules[i];
            if (string.Equals(fileExtension, extension, StringComparison.OrdinalIgnoreCase))
            {
              var simpleName = Path.GetFileNameWithoutExtension(filePath);
              if (result.TryGetValue(simpleName, out var oldPath))
              {
                // On a name clash, the path that sorts first, ordinal and case-insensitive, wins.
                // For "C:/b/Foo.dll" already stored and "C:/a/Foo.dll" found, "C:/a" compares
                // less, so it replaces the entry. With the two found in the opposite order, "C:/b"
                // compares greater and is ignored.
                if (string.Compare(filePath, oldPath, StringComparison.OrdinalIgnoreCase) > 0)
                {
                  break;
                }

                result[simpleName] = filePath;
              }
              else
                  result[simpleName] = filePath;

              break;
            }
          }
        }
      }
      catch
      {
        // Proceed with other dirs.
      }
    }

    return result;
  }
}
