/*
 * Launches the watcher executable with elevation, then polls the service named by ServiceName and
 * relaunches it when it stops or cannot be found. StartWatchdog returns at once if the service is
 * already running; otherwise it waits for the launched process to exit and starts the background
 * loop in StartMonitoring. The loop and Shutdown share _watchdogService and the cancellation
 * source, so Shutdown cancels and waits for the loop before stopping and disposing the controller.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;

namespace Lorrinia.Services;

public class WatcherService(ILogger logger)
{
  private const string WatchdogArgument = "--watchdog";
  private const string ServiceName = "Lorrinia Watcher";

  private readonly ILogger _logger = logger;
  private CancellationTokenSource _cancellationTokenSource;
  private ServiceController _watchdogService;
  private Task _monitorTask;

  public void StartWatchdog(bool withRestart = true)
  {
    if (IsWatchdogRunning()) return;

    string watcherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrinia Watcher.exe");

    _logger.LogInfoAsync("Starting Watcher Service.");

    ProcessStartInfo startInfo = new()
    {
      FileName = watcherPath,
      Arguments = WatchdogArgument,
      UseShellExecute = true,
      Verb = "runas",
      CreateNoWindow = true,
      WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
    };

    try
    {
      using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start the Watcher process.");
      // The launched process must exit within 20 seconds; otherwise it is killed and the timeout
      // is handled by the catch below.
      if (!process.WaitForExit(20000))
      {
        process.Kill();
        throw new System.TimeoutException("Watcher process did not start within the expected time.");
      }

      StartMonitoring();
    }
    catch (Exception ex)
    {
      _logger.LogErrorAsync($"Failed to start Watcher Service. {ex.GetFullMessage()}");

      if (!withRestart) return;

      // Retries pass true, so failures repeat every 20 seconds until a launch succeeds or the
      // service is found running.
      Task.Delay(20000).ContinueWith(
        _ => StartWatchdog(true),
        TaskScheduler.Default
      );
    }
  }

  public void Shutdown()
  {
    // Cancelling interrupts the loop's awaited delay, which surfaces from Wait as the
    // AggregateException swallowed below.
    _cancellationTokenSource?.Cancel();
    // Waits for the loop to end its iteration, so it no longer uses the controller disposed below.
    try { _monitorTask?.Wait(); } catch (AggregateException) { }

    if (_watchdogService == null) return;

    try
    {
      if (_watchdogService.Status == ServiceControllerStatus.Running)
      {
        _watchdogService.Stop();
        _watchdogService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
      }
    }
    catch (Exception ex)
    {
      _logger.LogErrorAsync($"Failed to stop watchdog service. {ex.GetFullMessage()}");
    }
    finally
    {
      _watchdogService.Dispose();
      _watchdogService = null;
    }
  }

  private void StartMonitoring()
  {
    _cancellationTokenSource?.SafeCancel();
    _cancellationTokenSource = new CancellationTokenSource();
    var token = _cancellationTokenSource.Token;

    _monitorTask = Task.Run(async () =>
    {
      // The first poll comes after 1.5 seconds, and later ones come every 3 seconds.
      await Task.Delay(1500, token);

      while (!token.IsCancellationRequested)
      {
        try
        {
          // One controller serves every poll; Refresh below makes the next Status read current.
          _watchdogService ??= new ServiceController(ServiceName);

          var status = _watchdogService.Status;

          if (status != ServiceControllerStatus.Running)
          {
            _logger.LogInfoAsync($"Watchdog service is not running (status: {status}). Restarting...");

            _watchdogService.Dispose();
            _watchdogService = null;

            StartWatchdog(true);
            // Returning ends this loop; a successful StartWatchdog starts a fresh one.
            return;
          }

          _watchdogService.Refresh();
        }
        catch (InvalidOperationException)
        {
          // ServiceController throws InvalidOperationException when no service of this name
          // exists, so a missing service is relaunched like a stopped one.
          _logger.LogErrorAsync("Watchdog service not found. Restarting...");

          _watchdogService?.Dispose();
          _watchdogService = null;

          StartWatchdog(true);
          return;
        }
        catch (Exception ex)
        {
          _logger.LogErrorAsync($"Error monitoring watchdog service: {ex.GetFullMessage()}");
        }

        await Task.Delay(3000, token);
      }
    }, token);
  }

  private bool IsWatchdogRunning()
  {
    // Any failure, such as the service not being installed, counts as not running.
    try
    {
      using ServiceController controller = new ServiceController(ServiceName);
      return controller.Status == ServiceControllerStatus.Running;
    }
    catch
    {
      return false;
    }
  }
}
