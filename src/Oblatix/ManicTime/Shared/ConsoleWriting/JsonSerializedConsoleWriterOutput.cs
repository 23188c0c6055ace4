/*
 * Writes stdout and stderr console entries as one JSON object per line. Partial entries are held
 * in a buffer until an entry with a newline ending completes the line. All other entry types are
 * dropped.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        /// <summary>
        /// A single lock guards the shared buffer, so concurrent writers cannot mix their fragments
        /// or print the same line twice.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot) {
                // Other entry types return before touching the buffer, so they never become part
                // of a line.
                if (entryType != ConsoleWriterEntryType.StdOut && entryType != ConsoleWriterEntryType.StdErr)
                    return;

                _continueOutputBuffer.Append(entry);

                switch (lineEnding) {
                    case ConsoleLineEnding.NewLine:
                        // The Type comes from the entry that ends the line. For example,
                        // Write(StdOut, "a", Empty) followed by Write(StdErr, "b", NewLine) prints
                        // {"Type":"StdErr","Content":"ab"}.
                        Console.WriteLine(JsonConvert.SerializeObject(new { Type = entryType.ToString(), Content = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.Empty:
                        break;
                    // The throw happens after the append, so the text of an unknown line ending
                    // stays in the buffer for the next line.
                    default: throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
