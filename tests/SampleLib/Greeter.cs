using System;
using System.IO;

namespace SampleLib;

public static class Greeter
{
  public static string Greet(string[] args)
  {
    // On .NET the load context that holds this assembly, on .NET Framework none.
    var loadContext = Type.GetType("System.Runtime.Loader.AssemblyLoadContext")?.GetMethod("GetLoadContext").Invoke(null, [typeof(Greeter).Assembly]);
    // The launch tests match this exact text, including the folder and the context name.
    return $"SampleLib from {Path.GetDirectoryName(typeof(Greeter).Assembly.Location)} in {loadContext ?? "the app domain"} greets: {string.Join(" ", args)}";
  }
}
