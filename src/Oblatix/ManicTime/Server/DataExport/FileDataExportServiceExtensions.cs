/*
 * Adapters that run a FileDataExportService exporter either into memory for an MVC download or
 * into a named file. The first overload opens an exporter on a memory stream, writes each row as
 * it arrives from the async sequence, and closes the exporter. It then rewinds the stream and
 * wraps it in a FileStreamResult. The second overload writes an array of rows that is already
 * fully loaded into the given file in a single call.
 */
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.DataExport
{
    public static class FileDataExportServiceExtensions
    {
        public static async Task<FileStreamResult> GetExportFileAsync(
                this FileDataExportService fileDataExportService,
                IAsyncEnumerable<object[]> table,
                ExportType exportType,
                ExportDataSettings exportSettings,
                CancellationToken cancellationToken)
        {
            // The stream is not disposed here; it is handed to the returned FileStreamResult,
            // which reads it when the response is written.
            var stream = new MemoryStream();

            using var exporter = await fileDataExportService.OpenAsync(
                    stream,
                    exportType,
                    exportSettings,
                    true,
                    cancellationToken).ConfigureAwait(false);

            // Cancellation is passed both to the row enumeration and to each write, so either can
            // stop the export.
            await foreach (var row in table.WithCancellation(cancellationToken))
            {
                await exporter.WriteLineAsync(row, cancellationToken);
            }

            // The exporter is closed before the stream is rewound, so the returned result sees the
            // complete output rather than a partial one.
            await exporter.CloseAsync(cancellationToken);

            // Writing leaves the position at the end; without the rewind the response body would
            // be empty.
            stream.Position = 0;

            // A generic binary content type is used whatever the export type.
            return new FileStreamResult(stream, "application/octet-stream");
        }

        public static async Task GetExportFileAsync(
                this FileDataExportService exportService,
                string fileName,
                ExportType exportType,
                ExportDataSettings exportSettings,
                object[][] exportData,
                CancellationToken cancellationToken = default)
        {
            // The exporter is disposed when the method ends, after WriteAllLinesAndCloseAsync has
            // completed.
            using var exporter = await exportService.OpenAsync(
                    fileName,
                    exportType,
                    exportSettings,
                    cancellationToken).ConfigureAwait(false);

            await exporter.WriteAllLinesAndCloseAsync(
                           exportData,
                           cancellationToken)
                   .ConfigureAwait(false);
        }
    }
}
