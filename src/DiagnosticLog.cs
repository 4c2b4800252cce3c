/*
 * Keeps the mixer's diagnostic lines, each stamped with its local time, in the order they were
 * recorded. The audio thread records while the window or GpuDiagnostics reads, so one lock guards
 * the text; ToString gives every line back, one per text line.
 */
using System.Globalization;
using System.Text;

namespace Separatit;

internal sealed class DiagnosticLog
{
    private readonly StringBuilder lines = new();

    internal void Record(string line)
    {
        lock (lines)
            lines.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append("  ").AppendLine(line);
    }

    public override string ToString()
    {
        lock (lines) return lines.ToString();
    }
}
