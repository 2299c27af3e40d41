using System;

namespace JetBrains.Util;

/// <summary>
/// Message replaces Environment.NewLine first and then any bare '\n', so both CRLF and LF breaks
/// become single spaces.
/// </summary>
internal static class ExceptionRenderer
{
  /// <summary>
  /// Renders the exception as a one-line <c>Message</c> and the whole exception as <c>FullText</c>.
  /// </summary>
  public static (string Message, string FullText) RenderException(Exception ex, object options) =>
    ($"{ex.GetType().FullName}: {ex.Message}".Replace(Environment.NewLine, " ").Replace('\n', ' '), ex.ToString());
}
