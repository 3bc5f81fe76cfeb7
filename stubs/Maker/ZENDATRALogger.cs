// Stand-in for the plugin maker's debug-file logger: appends timestamped lines to one log file,
// reads it back, clears it and tells its path.
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public class ZENDATRALogger
{
    //one lock for every instance: they all write the same file
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    private readonly string _logFilePath = Path.Combine(AppContext.BaseDirectory, "App_Data", "Logs", "plugin-debug.log");

    public string GetLogFilePath()
    {
        return _logFilePath;
    }

    public async Task LogMessageAsync(string message)
    {
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
        await FileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath, line, Encoding.UTF8);
        }
        finally
        {
            FileLock.Release();
        }
    }

    //null when there is no log file
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await FileLock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            FileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        FileLock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.Delete(_logFilePath);
        }
        finally
        {
            FileLock.Release();
        }
    }
}
