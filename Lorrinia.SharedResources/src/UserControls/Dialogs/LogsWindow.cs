/*
 * Shows five log files from the application's base directory, one per text box, and tails them
 * live. The constructor reads each file whole and stores the byte offset where reading stopped. A
 * FileSystemWatcher per file then calls AppendNewLines on the UI thread, which reads only the
 * bytes past that offset and moves it forward. Index i of logFiles, logTextBoxes, watchers and
 * lastPositions always refers to the same log. Clearing truncates files and resets offsets to
 * zero, and closing the window disposes the watchers.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Lorrinia.SharedResources.UserControls.Dialogs;

/// <summary>
/// Interaction logic for LogsWindow.xaml
/// </summary>

public partial class LogsWindow : Window
{
    private readonly string[] logFiles = new[]
    {
        "OpenVPN.log",
        "WireGuard.log",
        "Lorrinia.log",
        "Lorrinia_backend.log",
        "Lorrinia_socket.log"
    };
    private TextBox[] logTextBoxes;
    /// <summary>
    /// Both arrays are sized 5 to match logFiles, so adding a log means growing them and the text
    /// box list together.
    /// </summary>
    private FileSystemWatcher[] watchers = new FileSystemWatcher[5];
    private long[] lastPositions = new long[5];

    public LogsWindow()
    {
        InitializeComponent();
        logTextBoxes = new[] { LogTextBox1, LogTextBox2, LogTextBox3, LogTextBox4, LogTextBox5 };
        for (int i = 0; i < logFiles.Length; i++)
        {
            InitLogWatcher(i, logFiles[i]);
        }
    }

    private void InitLogWatcher(int index, string fileName)
    {
        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

        // A missing log is created empty so the first read and the watcher have a file to open.
        if (!File.Exists(logPath))
            File.Create(logPath).Dispose();

        // FileShare.ReadWrite, as in AppendNewLines, so a log the tunnel or backend holds open for
        // writing can still be read.
        using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            logTextBoxes[index].Text = reader.ReadToEnd();
            // This is a byte offset, not a character count. For example, if the file grows from 1200
            // to 1500 bytes, the next read takes only those 300 bytes. It is where the read stopped,
            // so bytes a writer adds meanwhile are read next time.
            lastPositions[index] = stream.Position;
        }

        var watcher = new FileSystemWatcher(Path.GetDirectoryName(logPath), Path.GetFileName(logPath))
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite
        };

        // Changed fires on a thread-pool thread, so the update is marshalled to the UI thread, and
        // Invoke blocks the watcher thread until the text box is updated.
        watcher.Changed += (s, e) =>
        {
            Dispatcher.Invoke(() => AppendNewLines(index, logPath));
        };

        watcher.EnableRaisingEvents = true;
        watchers[index] = watcher;
    }

    private void AppendNewLines(int index, string logPath)
    {
        try
        {
            // Any error here, such as the file being briefly unavailable, is swallowed by the
            // catch below. The offset stays as it was, so the next change event retries from
            // there.
            if (!File.Exists(logPath)) return;

            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // A file at or below the saved offset, including one truncated elsewhere, gives no
            // read.
            if (stream.Length > lastPositions[index])
            {
                stream.Seek(lastPositions[index], SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string newLines = reader.ReadToEnd();
                logTextBoxes[index].AppendText(newLines);
                logTextBoxes[index].ScrollToEnd();
                lastPositions[index] = stream.Position;
            }
        }
        catch {}
    }

    private void ClearCurrentLog_Click(object sender, RoutedEventArgs e)
    {
        // This relies on the tab order matching logFiles; an index of -1, meaning no tab is
        // selected, is ignored.
        int index = LogTabControl.SelectedIndex;
        if (index >= 0 && index < logFiles.Length)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFiles[index]);
            try
            {
                File.WriteAllText(path, string.Empty, Encoding.UTF8);
                logTextBoxes[index].Clear();
                // Resetting to zero makes the next growth be read from the start of the now-empty
                // file.
                lastPositions[index] = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to clear log file:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void ClearAllLogs_Click(object sender, RoutedEventArgs e)
    {
        // Failures are collected per file, so one locked log does not stop the rest from being
        // cleared, and all of them are reported in one message.
        var errorBuilder = new StringBuilder();

        for (int i = 0; i < logFiles.Length; i++)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFiles[i]);
            try
            {
                File.WriteAllText(path, string.Empty, Encoding.UTF8);
                logTextBoxes[i].Clear();
                lastPositions[i] = 0;
            }
            catch (Exception ex)
            {
                errorBuilder.AppendLine($"[{logFiles[i]}]: {ex.Message}");
            }
        }

        if (errorBuilder.Length > 0)
        {
            MessageBox.Show($"Some log files could not be cleared:\n{errorBuilder}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var watcher in watchers)
        {
            // The null-conditional skips any slot whose watcher was never created.
            watcher?.Dispose();
        }
        base.OnClosed(e);
    }
}
