using System;

namespace JetBrains.DataFlow;

/// <summary>
/// String data of an app domain, kept with <see cref="AppDomain.SetData(string, object)"/> under the key's name.
/// </summary>
internal class AppDomainDataStore(AppDomain appDomain)
{
  public static class AppDomains
  {
    /// <summary>
    /// Each access makes a new store, but all of them read and write the same data of the current
    /// domain.
    /// </summary>
    public static AppDomainDataStore Current => new(AppDomain.CurrentDomain);
  }


  public static class Key
  {
    public const string FoldersWithLoadableAssemblies = nameof(FoldersWithLoadableAssemblies);
  }


  public DataMap Data { get; } = new(appDomain);


  public class DataMap(AppDomain appDomain)
  {
    public string this[string key]
    {
      // An unset key reads as null.
      get => (string)appDomain.GetData(key);
      set => appDomain.SetData(key, value);
    }
  }
}
