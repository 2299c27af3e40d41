using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Tests set environment variables, AppDomain data and the console's error writer of this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetBrains.Launcher.Msil.Tests;

/// <summary>
/// The sample app and its library, built by this project's build, and the launcher run on them.
/// </summary>
internal static class Samples
{
  /// <summary>
  /// Both paths come from AssemblyMetadata attributes on this assembly; Single throws if a key is
  /// missing or repeated.
  /// </summary>
  public static readonly string App = Metadata("SampleApp");
  public static readonly string LibDir = Path.GetDirectoryName(Metadata("SampleLib"));

  private static string Metadata(string key) =>
    Path.GetFullPath(typeof(Samples).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);

  public static string WritePackagesFile(string xml)
  {
    // GetTempFileName creates the empty file, which is then overwritten.
    var file = Path.GetTempFileName();
    File.WriteAllText(file, xml);
    return file;
  }

  /// <summary>
  /// Runs <c>runtime JetBrains.Launcher.Msil.exe SampleApp.exe two args</c> with the library copied into a folder
  /// whose name holds a space, named by the packages file.
  /// </summary>
  public static (int ExitCode, string Out, string Error, string LibDir) Launch(string runtime, params (string Name, string Value)[] environment)
  {
    // A fresh GUID folder for each run; the space in "sample lib" tests the escaping of the folder
    // list.
    var libDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sample lib")).FullName;
    File.Copy(Path.Combine(LibDir, "SampleLib.dll"), Path.Combine(libDir, "SampleLib.dll"));

    var startInfo = new ProcessStartInfo(runtime) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "JetBrains.Launcher.Msil.exe"), App, "two", "args" })
      startInfo.ArgumentList.Add(arg);
    startInfo.Environment["JET_ADDITIONAL_DEPLOYED_PACKAGES_FILE"] = WritePackagesFile($"<Packages><Folder Path=\"{libDir}\" /></Packages>");
    foreach (var (name, value) in environment)
      startInfo.Environment[name] = value;

    using var process = Process.Start(startInfo)!;
    // Standard error is read asynchronously while standard output is read to the end, so neither
    // pipe fills up and stalls the child.
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output, error.Result, libDir);
  }
}
