/*
 * Wraps one value in quotes for a Windows command line so that standard argument parsing yields it
 * back unchanged.
 */
using System;
using System.Text;
namespace DalviDex
{
  internal static class WindowsCommandLine {
    public static string Quote(string value) {
      if (value == null) throw new ArgumentNullException("value");
      StringBuilder builder = new StringBuilder("\"");
      int backslashes = 0;
      foreach (char character in value) {
        if (character == '\\') { backslashes++; continue; }
        // A backslash run before a quote is doubled, plus one more to escape the quote: a\"b
        // becomes "a\\\"b".
        if (character == '"') builder.Append('\\', backslashes * 2 + 1).Append(character);
        else builder.Append('\\', backslashes).Append(character);
        backslashes = 0;
      }
      // Trailing backslashes are doubled so the closing quote is not escaped.
      return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }
  }
}
