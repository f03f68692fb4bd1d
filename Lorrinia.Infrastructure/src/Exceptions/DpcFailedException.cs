namespace Lorrinia.Infrastructure.Exceptions;

/// <summary>
/// A device posture rule failed. ReplacePattern, e.g. "{fileName}", is the placeholder in the
/// failure message that each of Params replaces.
/// </summary>
public class DpcFailedException : Exception
{
    public DpcFailedException(string? replacePattern = null, params string[] @params)
    {
        ReplacePattern = replacePattern ?? string.Empty;
        Params = @params;
    }

    public string ReplacePattern { get; }
    public string[] Params { get; }
}
