/*
 * Extends VPNManager.Common.ILogger with awaitable debug, error, info and general logging; the
 * general call takes an optional file name.
 */
namespace Lorrinia.Entities.Services;

public interface ILogger : VPNManager.Common.ILogger
{
	Task LogDebugAsync(string message);
	Task LogErrorAsync(string message);
	Task LogInfoAsync(string message);
	Task LogAsync(string message, string? fileName = null);
}
