using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// The plugin's own log file (~/Plugins/Payments.Przelewy24/Przelewy24.ExtendedLog.log), written when debug info is on.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private readonly INopFileProvider _fileProvider;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _fileProvider = fileProvider;
    }

    /// <summary>
    /// Gets the physical path of the log file.
    /// </summary>
    public string GetLogFilePath() => _fileProvider.MapPath(PluginLog.Folder + "/" + PluginLog.File + ".ExtendedLog.log");

    /// <summary>
    /// Appends a time-stamped line to the log file.
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await FileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>
    /// Empties the log file.
    /// </summary>
    public void ClearLogFile()
    {
        FileLock.Wait();
        try
        {
            if (File.Exists(GetLogFilePath()))
                File.WriteAllText(GetLogFilePath(), string.Empty);
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>
    /// Reads the log file; null when there is none.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }
}
