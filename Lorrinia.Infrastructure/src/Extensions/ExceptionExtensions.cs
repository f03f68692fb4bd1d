namespace Lorrinia.Infrastructure.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The message of the exception and of each inner exception, outermost first.
    /// </summary>
    public static string GetFullMessage(this Exception exception)
    {
        var messages = new List<string>();
        for (Exception? e = exception; e != null; e = e.InnerException)
        {
            messages.Add(e.Message);
        }
        return string.Join(" --> ", messages);
    }
}
