using System;

namespace JetBrains.Util;

/// <summary>
/// A flag that is on while its environment variable is set to a non-empty value.
/// </summary>
internal class EnvVarFlag(string name)
{
  /// <summary>
  /// Read on every access, so a variable set later still turns the flag on.
  /// </summary>
  public bool IsSet => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name));
}
