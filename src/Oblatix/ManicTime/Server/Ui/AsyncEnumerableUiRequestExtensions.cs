/*
 * Streams an async sequence as newline-delimited JSON. Each item is serialized with the shared
 * non-indented options, then followed by a newline and a flush, so a reader gets every item as
 * soon as it is produced.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = Encoding.UTF8.GetBytes("\n");
        
        public static async Task WriteToNdJsonStreamAsync<T>(
            this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
        {
            await foreach(var item in items.WithCancellation(cancellationToken))
            {
                // Cancellation is not passed to serialization, so a cancel takes effect between
                // items rather than partway through one item's JSON.
                await JsonSerializer.SerializeAsync(
                    stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
