using System.Linq;

namespace JetBrains.Launcher.Msil.BorrowFromShell;

/// <summary>
/// Example: my app.exe becomes "my app.exe", and null or empty becomes "".
/// </summary>
internal static class StringUtil
{
  public static bool IsEmpty(string s) => string.IsNullOrEmpty(s);

  /// <summary>
  /// Puts double quotes around text that is empty or holds white space or quotes, leaves other text as is.
  /// </summary>
  public static string QuoteIfNeeded(string s) => IsEmpty(s) || s.Any(c => char.IsWhiteSpace(c) || c == '"') ? $"\"{s}\"" : s;
}
