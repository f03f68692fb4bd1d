using System.Threading;

namespace Lorrinia.Infrastructure.Extensions;

public static class CtsExtensions
{
    /// <summary>
    /// Cancels a CancellationTokenSource without throwing on null or disposed sources.
    /// </summary>
    public static void SafeCancel(this CancellationTokenSource cts)
    {
        // Cancel can throw once the source is disposed; swallowing keeps teardown paths from
        // failing twice.
        try
        {
            cts?.Cancel();
        }
        catch
        {
            // already disposed — ignore
        }
    }
}
