/*
 * Finds the XML file of additional deployed packages through an environment variable and returns
 * the folders it lists. The variable's value is read either under its bare name or under a name
 * suffixed with the current process ID. Afterwards the value is kept only under the PID-specific
 * name in this process. The file is opened and its Packages root is checked. Each Folder Path and
 * AdHocMetadata BaseDir becomes one entry in the result. Failures while reading the variable or
 * the file are reported through the environment's message service and turn into a null result.
 * Null is also the result when the variable is unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace JetBrains.Launcher.Msil.BorrowFromShell;

internal static class AdditionalDeployedPackages
{
  /// <summary>
  /// Element and attribute names of the package file format. Of these, the parsing here reads the
  /// Root, Folder and AdHocMetadata elements and the Path and BaseDir attributes.
  /// </summary>
  public static class Schema
  {
    public static class ElementLocalName
    {
      public static readonly string Root = "Packages";
      public static readonly string File = "File";
      public static readonly string Download = "Download";
      public static readonly string PackageFile = "PackageFile";
      public static readonly string Folder = "Folder";
      public static readonly string AdHocMetadata = "AdHocMetadata";
    }


    public static class AttributeName
    {
      public static readonly string Id = "Id";
      public static readonly string Version = "Version";
      public static readonly string CompanyNameLegal = "CompanyNameLegal";
      public static readonly string CompanyNameHuman = "CompanyNameHuman";
      public static readonly string Path = "Path";
      public static readonly string BaseDir = "BaseDir";
      public static readonly string RelativePath = "RelativePath";
      public static readonly string AssemblyName = "AssemblyName";
      public static readonly string SubplatformName = "SubplatformName";
      public static readonly string BestBefore = "BestBefore";
      public static readonly string BirthDate = "BirthDate";
      public static readonly string BuiltOn = "BuiltOn";
    }
  }


  public static readonly string EnvironmentVariableNamePrefix = "JET_ADDITIONAL_DEPLOYED_PACKAGES_FILE";


  /// <summary>
  /// Returns null in three cases: the variable is unset or empty, the file lists no folders, or
  /// reading fails. Callers cannot tell these cases apart from the result.
  /// </summary>
  public static List<string> TryGetAdditionalFoldersFromEnvVar(CEnvironment env)
  {
    try
    {
      var file = TryReadFromEnvironmentVariable(env);
      return file != null && file.Length > 0
        ? TryLoadAdditionalFolders(file)
        : null;
    }
    catch (Exception ex)
    {
      // The error is shown rather than thrown, so a broken package file does not stop the caller.
      env.Message.ShowError(ex, $"""Could not preview the list of additional folders with application packages from the {StringUtil.QuoteIfNeeded(EnvironmentVariableNamePrefix)} enviroinment variable.""",
        "Loading");
      return null;
    }
  }


  public static string TryReadFromEnvironmentVariable(CEnvironment env)
  {
    try
    {
      var result = EnvironmentVariablesUtil.GetEnvironmentVariableWithRenameToPidSpecificName(EnvironmentVariableNamePrefix);

      if (result == null)
      {
        // The log message is enough.
        return null;
      }

      LogHelpers.Verbose($"Got additional deployed packages file path {StringUtil.QuoteIfNeeded(result)}");
      return result;
    }
    catch(Exception ex)
    {
      env.Message.ShowError(ex, $"""Error reading additional Deployed Package sources from the environment variable {StringUtil.QuoteIfNeeded(EnvironmentVariableNamePrefix)} or its PID-specific version.""",
        "Loading");
      return null;
    }
  }


  private static void LoggerVerbose(string format, string arg)
  {
  }


  /// <summary>
  /// Expects the reader to be positioned on a root element named Packages, and visits that
  /// element's children. Children other than Folder and AdHocMetadata are ignored. A Folder without
  /// Path, or an AdHocMetadata without BaseDir, raises a FormatException. That exception, like
  /// every other failure here, is rethrown wrapped in an exception with a general parsing message.
  /// </summary>
  private static List<string> ParseAdditionalFoldersCore(XmlReader reader)
  {
    if(reader == null)
      throw new ArgumentNullException(nameof(reader));

    try
    {
      // Stays null until the first matching child, so a file with no matching children yields null
      // rather than an empty list.
      List<string> folders = null;

      XmlReaderEx.ReadToElementStart(reader, 0);
      if (reader.LocalName != Schema.ElementLocalName.Root)
        throw new InvalidOperationException($"The root element local name is expected to be {Schema.ElementLocalName.Root}.");

      XmlReaderEx.ReadElementChildren(
        reader,
        a =>
        {
          if (a.LocalName == Schema.ElementLocalName.Folder)
          {
            var path = a.GetAttribute(Schema.AttributeName.Path);
            if (StringUtil.IsEmpty(path))
              throw new FormatException($"The {Schema.ElementLocalName.Folder} element requires the {Schema.AttributeName.Path} attribute.");

            LoggerVerbose("Additional folder {0}.", StringUtil.QuoteIfNeeded(path));
            (folders ??= []).Add(path);
          }
          else if (a.LocalName == Schema.ElementLocalName.AdHocMetadata)
          {
            var baseDir = a.GetAttribute(Schema.AttributeName.BaseDir);
            if (StringUtil.IsEmpty(baseDir))
              throw new FormatException($"The {Schema.ElementLocalName.AdHocMetadata} element requires the {Schema.AttributeName.BaseDir} attribute.");

            LoggerVerbose("Ad hoc metadata folder {0}.", StringUtil.QuoteIfNeeded(baseDir));
            (folders ??= []).Add(baseDir);
          }
        });
      return folders;
    }
    catch(Exception ex)
    {
      throw new Exception("Error parsing the Additional Deployed Packages format.", ex);
    }
  }

  private static List<string> TryLoadAdditionalFolders(string pathAdditionals)
  {
    // Sharing Read and Delete lets other processes read or delete the file while it is being
    // parsed.
    using var fileStream = File.Open(pathAdditionals, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    using var xmlReader = XmlReader.Create(fileStream);
    return ParseAdditionalFoldersCore(xmlReader);
  }


  #region Environment variable name specific to the process ID

  private static class EnvironmentVariablesUtil
  {
    /// <summary>
    /// Reads both the bare and the PID-specific variable. The bare value wins when both are set.
    /// Null, not an empty string, is returned when neither has a value.
    /// </summary>
    public static string GetEnvironmentVariableWithRenameToPidSpecificName(string sEnvironmentVariableName)
    {
      LoggerVerbose($"Reading environment variable {StringUtil.QuoteIfNeeded(sEnvironmentVariableName)} (no PID suffix).");
      var sEnvironmentVariableValue = Environment.GetEnvironmentVariable(sEnvironmentVariableName);
      LoggerVerbose($"The environment variable {StringUtil.QuoteIfNeeded(sEnvironmentVariableName)} (no PID suffix) " +
              $"{(StringUtil.IsEmpty(sEnvironmentVariableValue) ? "has no value" : $"has the value {StringUtil.QuoteIfNeeded(sEnvironmentVariableValue)}")}.");

      var sEnvironmentVariablePidSpecificName = GetEnvironmentVariablePidSpecificName(sEnvironmentVariableName);
      LoggerVerbose($"Reading environment variable {StringUtil.QuoteIfNeeded(sEnvironmentVariablePidSpecificName)} (PID-specific).");
      var sEnvironmentVariablePidSpecificValue = Environment.GetEnvironmentVariable(sEnvironmentVariablePidSpecificName);
      LoggerVerbose($"The environment variable {StringUtil.QuoteIfNeeded(sEnvironmentVariablePidSpecificName)} (PID-specific) " +
              $"{(StringUtil.IsEmpty(sEnvironmentVariablePidSpecificValue) ? "has no value": $"has the value {StringUtil.QuoteIfNeeded(sEnvironmentVariablePidSpecificValue)}")}.");

      if (StringUtil.IsEmpty(sEnvironmentVariableValue) && StringUtil.IsEmpty(sEnvironmentVariablePidSpecificValue))
      {
        LoggerVerbose("No environment variables for additional packages are set.");
        return null; // NOTE: Not empty string.
      }

      if (!StringUtil.IsEmpty(sEnvironmentVariableValue) &&
          !StringUtil.IsEmpty(sEnvironmentVariablePidSpecificValue))
      {
        LoggerVerbose(@"Both PID-speicifc and bare environment variables are set, the bare one takes precedence.");
      }
      else
      {
        LoggerVerbose(@"Only one environment variable is set, no conflict, using its value for additional packages.");
      }

      var effectiveValue = !StringUtil.IsEmpty(sEnvironmentVariableValue)
                       ? sEnvironmentVariableValue
                       : sEnvironmentVariablePidSpecificValue;

      // Clears the bare variable and stores the effective value under the PID-specific name, both
      // for this process only. A later call in the same process then finds the value through the
      // PID-specific name.
      Environment.SetEnvironmentVariable(
        sEnvironmentVariableName,
        null,
        EnvironmentVariableTarget.Process);
      Environment.SetEnvironmentVariable(
        sEnvironmentVariablePidSpecificName,
        effectiveValue,
        EnvironmentVariableTarget.Process);

      return effectiveValue;
    }


    private static string GetEnvironmentVariablePidSpecificName(string sEnvironmentVariableName)
    {
      var idPid = System.Diagnostics.Process.GetCurrentProcess().Id;
      // The PID is written as eight uppercase hex digits. For PID 1234 (hex 4D2), the name becomes
      // JET_ADDITIONAL_DEPLOYED_PACKAGES_FILE_PID_000004D2.
      return sEnvironmentVariableName + "_PID_" + ((uint) idPid).ToString("X8");
    }


    private static void LoggerVerbose(string message)
    {
    }
  }
  #endregion
}
