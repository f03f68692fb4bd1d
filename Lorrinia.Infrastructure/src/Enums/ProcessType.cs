/*
 * Kinds of process: main, watchdog, or Unknown, the default zero value.
 */
namespace Lorrinia.Infrastructure.Enums;

public enum ProcessType
{
    Unknown,
    Main,
    Watchdog
}
