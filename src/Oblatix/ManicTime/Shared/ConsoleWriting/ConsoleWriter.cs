namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    StdOut,
    StdErr,
    Debug,
}

public enum ConsoleLineEnding
{
    NewLine,
    Empty,
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Writes console lines through the chosen output, or plainly to the console when none is set.
/// </summary>
public static class ConsoleWriter
{
    /// <summary>
    /// Shared by the whole process. Null means writing straight to the console.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; }

    public static void Info(string entry) => Write(ConsoleWriterEntryType.StdOut, entry, ConsoleLineEnding.NewLine);

    public static void Error(string entry) => Write(ConsoleWriterEntryType.StdErr, entry, ConsoleLineEnding.NewLine);

    public static void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        if (Output != null)
        {
            Output.Write(entryType, entry, lineEnding);
            return;
        }

        // Only StdErr goes to standard error. Debug entries go to standard output.
        var writer = entryType == ConsoleWriterEntryType.StdErr ? Console.Error : Console.Out;
        // Empty writes no line break, so the next write continues the same line.
        if (lineEnding == ConsoleLineEnding.NewLine)
            writer.WriteLine(entry);
        else
            writer.Write(entry);
    }
}
