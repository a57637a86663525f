/*
 * Supplies an IFixClient whose FixAsync always throws a FixException of kind Other with
 * "not_configured", ignoring its arguments, while Warm does nothing.
 */
using Telbevan.Core;

namespace Telbevan.App;

internal static partial class Program
{
    private sealed class UnconfiguredClient : IFixClient
    {
        public Task<FixResult> FixAsync(string text, IReadOnlyList<string> keep, CancellationToken ct = default)
            => throw new FixException(FixErrorKind.Other, 0, "not_configured");

        public void Warm() { }
    }
}
