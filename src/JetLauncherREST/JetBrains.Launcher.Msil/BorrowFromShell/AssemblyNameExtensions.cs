namespace JetBrains.Launcher.Msil.BorrowFromShell;

/// <summary>
/// These are compared case-insensitively against Path.GetExtension results, which include the
/// leading dot.
/// </summary>
public static class AssemblyNameExtensions
{
  // We deliberately omit native resource extensions. They do not have managed assemblies resolve.
  public static readonly string[] AllPossibleExtensionsForModules = { ".dll", ".exe", ".winmd" };
}
