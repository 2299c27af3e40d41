using JetBrains.Launcher.Msil.BorrowFromShell;
using JetBrains.Util;
using System;

namespace JetBrains.Launcher.Msil;
internal static class LogHelpers
{
  private const string Prefix = "[Launcher.Msil]";

  /// <summary>
  /// Turn on to debug assembly load. Turned off by default to give limited info to others in the wild.
  /// </summary>
  public static readonly EnvVarFlag OptionLogToDebugStream = new("JET_DEBUG_LOG_DEBUG_STREAM");


  /// <summary>
  /// This is a no-op unless JET_DEBUG_LOG_DEBUG_STREAM is set, but callers still build the
  /// interpolated text on every call.
  /// </summary>
  public static void Verbose(string text)
  {
    if (OptionLogToDebugStream.IsSet)
    {
      Kernel32Dll.OutputDebugStringW($"{Prefix} {text}");
    }
  }

  public static void Error(Exception ex, string text = null)
  {
    if (OptionLogToDebugStream.IsSet)
    {
      Kernel32Dll.OutputDebugStringW($"{Prefix} {text} {ExceptionRenderer.RenderException(ex, null).FullText}");
    }
  }
}
