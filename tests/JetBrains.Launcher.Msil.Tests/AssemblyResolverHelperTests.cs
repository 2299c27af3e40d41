/*
 * Checks that the launcher's resolver is pushed only when folders are stored, and that it then
 * resolves only names found in those folders.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.DataFlow;
using Xunit;

namespace JetBrains.Launcher.Msil.Tests;

public class AssemblyResolverHelperTests
{
  [Fact]
  public void ResolvesNamesFromFoldersWithLoadableAssembliesOnly()
  {
    var data = AppDomainDataStore.AppDomains.Current.Data;
    data[AppDomainDataStore.Key.FoldersWithLoadableAssemblies] = null;
    // With no stored folders the push returns null, which a using statement accepts, as in
    // Program.Main.
    Assert.Null(AssemblyResolverHelper.PushAssemblyResolverForLauncherKnownLoadableFolders());

    data[AppDomainDataStore.Key.FoldersWithLoadableAssemblies] = Uri.EscapeDataString(Samples.LibDir);
    try
    {
      using (AssemblyResolverHelper.PushAssemblyResolverForLauncherKnownLoadableFolders())
      {
        Assert.Equal(Samples.LibDir, Path.GetDirectoryName(Assembly.Load("SampleLib").Location));
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("NotInAnyFolder"));
      }
    }
    finally
    {
      // App domain data outlives the test, so it is reset here.
      data[AppDomainDataStore.Key.FoldersWithLoadableAssemblies] = null;
    }
  }
}
