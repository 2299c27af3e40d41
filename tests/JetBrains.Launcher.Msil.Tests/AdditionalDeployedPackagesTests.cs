/*
 * Tests how the packages file named by JET_ADDITIONAL_DEPLOYED_PACKAGES_FILE is read: which
 * elements yield folders, how the variable is moved to a per-process name, and how a malformed
 * file is reported.
 */
using System;
using System.IO;
using JetBrains.Launcher.Msil.BorrowFromShell;
using Xunit;

namespace JetBrains.Launcher.Msil.Tests;

public class AdditionalDeployedPackagesTests
{
  private const string VariableName = "JET_ADDITIONAL_DEPLOYED_PACKAGES_FILE";
  /// <summary>
  /// The process id is written as eight uppercase hex digits, so process 1234 gives the suffix
  /// _PID_000004D2.
  /// </summary>
  private static readonly string ourPidVariableName = $"{VariableName}_PID_{(uint)Environment.ProcessId:X8}";

  [Fact]
  public void ReadsFolderPathsAndAdHocBaseDirsAndMovesVariableToPidName()
  {
    // Only the top-level Folder Path and the AdHocMetadata BaseDir count, so File adds nothing and
    // the Folder nested under AdHocMetadata is not returned.
    var file = Samples.WritePackagesFile(
      "<Packages><Folder Path='/a' /><File Id='x' /><AdHocMetadata BaseDir='/b'><Folder Path='/nested' /></AdHocMetadata></Packages>");
    Environment.SetEnvironmentVariable(VariableName, file);
    try
    {
      Assert.Equal(["/a", "/b"], AdditionalDeployedPackages.TryGetAdditionalFoldersFromEnvVar(new CEnvironment()));
      // The read clears the plain variable and moves its value to the PID-suffixed name.
      Assert.Null(Environment.GetEnvironmentVariable(VariableName));
      Assert.Equal(file, Environment.GetEnvironmentVariable(ourPidVariableName));
    }
    finally
    {
      // Only the PID name needs clearing, since the call already cleared the plain one.
      Environment.SetEnvironmentVariable(ourPidVariableName, null);
    }
  }

  [Theory]
  [InlineData("<Packages><Folder /></Packages>", "The Folder element requires the Path attribute.")]
  [InlineData("<Wrong />", "The root element local name is expected to be Packages.")]
  public void ReportsBadFileAsLoadingErrorAndGivesNoFolders(string xml, string reason)
  {
    var error = new StringWriter();
    var consoleError = Console.Error;
    // Only the PID-suffixed name is set, which shows the reader also finds the file there.
    Environment.SetEnvironmentVariable(ourPidVariableName, Samples.WritePackagesFile(xml));
    Console.SetError(error);
    try
    {
      // A bad file yields null instead of an exception, and the reason goes to standard error with
      // the caption "Loading".
      Assert.Null(AdditionalDeployedPackages.TryGetAdditionalFoldersFromEnvVar(new CEnvironment()));
      Assert.StartsWith("Loading: Could not preview the list of additional folders", error.ToString());
      Assert.Contains(reason, error.ToString());
    }
    finally
    {
      Console.SetError(consoleError);
      Environment.SetEnvironmentVariable(ourPidVariableName, null);
    }
  }
}
