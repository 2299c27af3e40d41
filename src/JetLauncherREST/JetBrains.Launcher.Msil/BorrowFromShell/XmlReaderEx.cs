using System;
using System.Xml;

namespace JetBrains.Launcher.Msil.BorrowFromShell;

internal static class XmlReaderEx
{
  /// <summary>
  /// Moves the reader to the start of the next element at the given depth.
  /// </summary>
  public static void ReadToElementStart(XmlReader reader, int depth)
  {
    // The current node is checked first, so a matching element that is already current is kept.
    while (reader.NodeType != XmlNodeType.Element || reader.Depth != depth)
    {
      if (!reader.Read())
        throw new XmlException($"No element start at depth {depth}.");
    }
  }

  /// <summary>
  /// Calls <paramref name="action"/> on each child element of the current element in turn, skipping the child's subtree after it.
  /// </summary>
  public static void ReadElementChildren(XmlReader reader, Action<XmlReader> action)
  {
    if (reader.IsEmptyElement)
      return;

    var depth = reader.Depth;
    // The loop ends on the parent's end tag and leaves the reader there.
    reader.Read();
    while (reader.Depth > depth)
    {
      if (reader.NodeType == XmlNodeType.Element)
      {
        action(reader);
        // The action must stay inside the child, or Skip passes over a sibling.
        reader.Skip();
      }
      else
        reader.Read();
    }
  }
}
