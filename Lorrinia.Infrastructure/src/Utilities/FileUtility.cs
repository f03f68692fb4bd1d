/*
 * Writes and reads whole text files under one process-wide semaphore, so a read by this class
 * never overlaps a write by it; a write first creates any missing parent directory.
 */
namespace Lorrinia.Infrastructure.Utilities;

public static class FileUtility
{
  private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

  public static async Task SafeWriteAsync(string filePath, string text)
  {
    await Semaphore.WaitAsync();
    try
    {
      var di = Path.GetDirectoryName(filePath);
      // An empty directory part means a bare file name in the working directory, so there is
      // nothing to create.
      if (string.IsNullOrEmpty(di) == false && Directory.Exists(di) == false)
      {
        Directory.CreateDirectory(di);
      }

      await File.WriteAllTextAsync(filePath, text);
    }
    finally
    {
      Semaphore.Release();
    }
  }

  public static async Task<string?> ReadFromFileAsStringAsync(string filePath)
  {
    await Semaphore.WaitAsync();
    try
    {
      // A missing file gives null rather than an exception.
      if (File.Exists(filePath) == false)
      {
        return null;
      }

      return await File.ReadAllTextAsync(filePath);
    }
    finally
    {
      Semaphore.Release();
    }
  }
}
