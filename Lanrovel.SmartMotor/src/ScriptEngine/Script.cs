using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Lanrovel.SmartMotor.ScriptEngine
{
  /// <summary>
  /// A Smart Motor script: a text file with one command a line, empty lines and lines starting
  /// with "#" skipped. "echo &lt;text&gt;" prints the text; "exit &lt;number&gt;" ends the script
  /// with that result. A script without exit ends with 0.
  /// </summary>
  public class Script
  {
    private readonly List<KeyValuePair<string, string>> commands = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// Loads the script; throws when the file cannot be read or holds a line that is no command.
    /// </summary>
    public Script(string fileName)
    {
      string[] lines = File.ReadAllLines(fileName);
      for (int index = 0; index < lines.Length; index++)
      {
        string line = lines[index].Trim();
        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
        {
          continue;
        }

        int blank = line.IndexOf(' ');
        string command = blank < 0 ? line : line.Substring(0, blank);
        string argument = blank < 0 ? string.Empty : line.Substring(blank + 1).Trim();
        bool isCommand = command == "echo" || command == "exit" && int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        if (!isCommand)
        {
          throw new FormatException(string.Format(CultureInfo.InvariantCulture, "{0}({1}): \"{2}\" is no command.", fileName, index + 1, line));
        }

        this.commands.Add(new KeyValuePair<string, string>(command, argument));
      }
    }

    /// <summary>
    /// Runs the commands in order; the result of the script.
    /// </summary>
    public int Execute()
    {
      foreach (KeyValuePair<string, string> command in this.commands)
      {
        if (command.Key == "exit")
        {
          return int.Parse(command.Value, CultureInfo.InvariantCulture);
        }

        Console.WriteLine(command.Value);
      }

      return 0;
    }
  }
}
