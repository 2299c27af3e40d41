/*
 * Imports kernel32's OutputDebugStringW under its exact name, passing the string as UTF-16.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Util;

internal static class Kernel32Dll
{
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  public static extern void OutputDebugStringW(string lpOutputString);
}
