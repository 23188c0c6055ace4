using System.Globalization;
using System.Text;

namespace Oblatix.ManicTime.Shared.DataExport.File;

/// <summary>
/// Writes tables to CSV files or streams.
/// </summary>
public class FileDataExportService
{
    /// <summary>
    /// UTF8Encoding(false) writes no byte order mark. With leaveOpen false, closing the exporter
    /// also closes the stream.
    /// </summary>
    public Task<FileDataExporter> OpenAsync(Stream stream, ExportType exportType, ExportDataSettings settings, bool leaveOpen, CancellationToken cancellationToken)
        => Task.FromResult(new FileDataExporter(new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen), settings));

    public Task<FileDataExporter> OpenAsync(string fileName, ExportType exportType, ExportDataSettings settings, CancellationToken cancellationToken)
        => OpenAsync(System.IO.File.Create(fileName), exportType, settings, false, cancellationToken);
}

public class FileDataExporter(StreamWriter writer, ExportDataSettings settings) : IDisposable
{
    public async Task WriteLineAsync(object[] row, CancellationToken cancellationToken)
        => await writer.WriteLineAsync(string.Join(settings.CsvDelimiter, row.Select(Format)).AsMemory(), cancellationToken).ConfigureAwait(false);

    public async Task WriteAllLinesAndCloseAsync(IEnumerable<object[]> rows, CancellationToken cancellationToken)
    {
        foreach (var row in rows)
            await WriteLineAsync(row, cancellationToken).ConfigureAwait(false);
        await CloseAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Flushes before closing so buffered rows reach the stream.
    /// </summary>
    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        writer.Close();
    }

    public void Dispose() => writer.Dispose();

    /// <summary>
    /// Numbers take the decimal separator of the settings; a field with the delimiter, a quote or a
    /// line break is quoted.
    /// </summary>
    private string Format(object value)
    {
        var text = value switch
        {
            null => "",
            double or float or decimal => Convert.ToString(value, CultureInfo.InvariantCulture)!.Replace(".", settings.CustomDecimalSeparator),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        // Quotes inside a field are doubled. For example, a"b is written as "a""b".
        return text.Contains(settings.CsvDelimiter) || text.Contains('"') || text.Contains('\n')
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }
}
