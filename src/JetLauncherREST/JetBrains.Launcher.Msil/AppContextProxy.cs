using System;
using System.Reflection;

namespace JetBrains.Launcher.Msil;

/// <summary>
/// Adapter for AppContext API accessible from .NET 4.8, calling a copy of API defined in .NET Core 3.1.
/// </summary>
class AppContextProxy
{
  private static readonly Func<string, object> ourGetData;

  static AppContextProxy()
  {
    // Looked up by name in the core library that defines Assembly at run time; passing true makes
    // GetType throw if the type is absent.
    var type = typeof(Assembly).Assembly.GetType("System.AppContext", true);
    var remoteGetData = type.GetMethod("GetData", BindingFlags.Static | BindingFlags.Public, null, [typeof(string)], null)
                        ?? throw new InvalidOperationException("Cannot find AppContext.GetData.");

    ourGetData = name => remoteGetData.Invoke(null, [name]);
  }

  public static object GetData(string name) => ourGetData(name);
}
