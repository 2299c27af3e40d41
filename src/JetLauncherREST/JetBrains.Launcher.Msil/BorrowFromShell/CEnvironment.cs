using System;

namespace JetBrains.Launcher.Msil.BorrowFromShell;

/// <summary>
/// The environment of one launcher run: where its messages go.
/// </summary>
internal class CEnvironment
{
  public MessageSink Message { get; } = new();


  public class MessageSink
  {
    /// <summary>
    /// Prints "caption: text" and then the exception to standard error, where tests catch it
    /// through Console.SetError.
    /// </summary>
    public void ShowError(Exception ex, string text, string caption) => Console.Error.WriteLine($"{caption}: {text}{Environment.NewLine}{ex}");
  }
}
