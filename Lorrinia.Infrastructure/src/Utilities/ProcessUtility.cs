/*
 * Starts programs through the shell with the runas verb, opens URLs with their default handler,
 * and kills other processes that share a name. Start failures give null or are ignored, so callers
 * see no error.
 */
using System.Diagnostics;

namespace Lorrinia.Infrastructure.Utilities
{
  public static class ProcessUtility
  {
    public static void OpenUrl(string url)
    {
      try
      {
        // Shell execution lets a URL open in its registered handler; failures are swallowed.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Visible starts default to not waiting, while hidden ones default to waiting.
    /// </summary>
    public static Process? StartVisibleProcess(string filename, string args, bool wait = false)
    {
      return StartProcess(filename, args, hidden: false, wait: wait);
    }

    public static Process? StartHiddenProcess(string filename, string args, bool wait = true)
    {
      return StartProcess(filename, args, hidden: true, wait: wait);
    }

    public static Process? StartProcess(string filename, string args, bool hidden = false, bool wait = false)
    {
      var startInfo = new ProcessStartInfo
      {
        FileName = filename,
        WorkingDirectory = Environment.CurrentDirectory,
        Verb = "runas",
        Arguments = args,
        UseShellExecute = true
      };

      // The runas verb needs the shell, so a hidden process gets a hidden window instead of none.
      if (hidden)
      {
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
      }

      try
      {
        var p = Process.Start(startInfo);
        if (wait == true)
        {
          // Waits at most one second, then returns whether or not the process has exited.
          p?.WaitForExit(1000);
        }

        return p;
      }
      catch (Exception)
      {
        // Null when the start fails, such as when the elevation prompt is declined.
        return null;
      }

    }

    public static void TerminateOtherInstances()
    {
      TerminateByName(Process.GetCurrentProcess().ProcessName);
    }

    public static void TerminateByName(string name)
    {
      // The extension is stripped, so "tool.exe" and "tool" match the same processes.
      var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));

      foreach (var p in processes)
      {
        using var _ = p;
        // Skipping the current process lets TerminateOtherInstances leave the caller running.
        if (p.Id == Environment.ProcessId)
        {
          continue;
        }

        try
        {
          // Kill failures, such as for a process that already exited or is denied, are ignored.
          p.Kill();
        }
        catch (Exception)
        {
        }
      }
    }
  }
}
