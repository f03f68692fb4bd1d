/*
 * Declares an updater that reports update availability with an event, the current and setup
 * versions, and async initialize and check calls, plus calls to update or cancel.
 */
namespace Lorrinia.Entities.Services;

public interface IUpdateService
{
    bool IsUpdateAvailable { get; }
    event EventHandler UpdateAvailableChanged;
    Version CurrentVersion { get; }
    Version SetupVersion { get; }
    Task RunUpdateProcedureAsync();
    Task<bool> CheckForUpdatesAsync();
    Task InitializeAsync();
    void Update();
    void CancelUpdate();
}
