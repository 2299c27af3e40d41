/*
 * Checks which names the Entryway context leaves to the default context and which it probes for in
 * its folders.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace JetBrains.Launcher.Msil.Tests;

public class EntrywayLoadContextTests
{
  [Fact]
  public void LeavesTrustedPlatformNamesToDefaultContextAndProbesAdditionalFolders()
  {
    // The runtime's own folder holds System.Private.Xml.dll too: only the TRUSTED_PLATFORM_ASSEMBLIES rule keeps it out.
    var runtimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
    var context = new EntrywayLoadContext(Samples.App, [runtimeDir, Samples.LibDir]);

    // It is the same instance as the default context's copy, so no second copy was loaded from the
    // runtime folder.
    Assert.Same(typeof(XmlDocument).Assembly, context.LoadFromAssemblyName(new AssemblyName("System.Private.Xml")));
    // A name outside the trusted platform list is found by probing the given folders.
    Assert.Equal(Samples.LibDir, Path.GetDirectoryName(context.LoadFromAssemblyName(new AssemblyName("SampleLib")).Location));
  }
}
