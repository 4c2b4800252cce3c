/*
 * Immutable positional records with value equality hold adapter identity and memory, a chosen
 * adapter key and tier, and trial results.
 */
namespace Separatit;

internal sealed record GpuAdapter(
    string Id,
    string Name,
    string Key,
    ulong AvailableBytes,
    ulong TotalBytes);

internal sealed record GpuChoice(string AdapterKey, int Tier);

internal sealed record GpuAttempt(
    string Device,
    int BudgetMs,
    double? P95Ms,
    string? Error);
