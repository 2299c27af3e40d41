/*
 * Runs the launcher as a child process under dotnet and under mono. Checks the sample app's exit
 * code and output, and with debug logging on, the resolver's trace.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace JetBrains.Launcher.Msil.Tests;

public class LaunchTests
{
  [Theory]
  [InlineData("dotnet", "\"Entryway\" DynamicAssemblyLoadContext")]
  [InlineData("mono", "the app domain")]
  public void LaunchesAppWithLibraryFromAdditionalFolder(string runtime, string loadContext)
  {
    var (exitCode, output, error, libDir) = Samples.Launch(runtime);

    // SampleApp returns 7, so this shows the exit code was passed through; the error output is the
    // failure message.
    Assert.True(7 == exitCode, error);
    // The load context name shows which path Main took: an "Entryway" context under dotnet, the
    // app domain under mono.
    Assert.Matches($"^SampleLib from {Regex.Escape(libDir)} in {Regex.Escape(loadContext)}.* greets: two args$", output);
  }

  [Fact]
  public void LogsResolverThroughKernel32StandInUnderMono()
  {
    // LD_PRELOAD supplies kernel32.dll.so for the OutputDebugStringW calls under mono, and the
    // flag turns on the debug log that the test reads from standard error.
    var (exitCode, output, error, libDir) = Samples.Launch("mono",
      ("JET_DEBUG_LOG_DEBUG_STREAM", "1"), ("LD_PRELOAD", Path.Combine(AppContext.BaseDirectory, "kernel32.dll.so")));

    Assert.True(7 == exitCode, error);
    Assert.Equal($"SampleLib from {libDir} in the app domain greets: two args{Environment.NewLine}", output);
    // One folder, quoted because its name holds a space.
    Assert.Contains($"[Launcher.Msil] Setting up a launcher-level assembly resolver for 1 dirs: \"{libDir}\"", error);
    Assert.Contains($"got file path \"{Path.Combine(libDir, "SampleLib.dll")}\", loading.", error);
    Assert.Contains("[Launcher.Msil] Loaded OK as \"SampleLib, Version=1.0.0.0", error);
  }
}
