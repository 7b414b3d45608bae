/*
 * Writes each log line, for any category and level, to a file per local date, appending and
 * flushing after every line. All loggers created here share one writer guarded by a single lock.
 * The first write after the date changes closes the old file and opens the next one.
 */
using Microsoft.Extensions.Logging;

namespace ScreenLhmService;

/// <summary>
/// 轻量文件日志：按日轮转，便于诊断 LHM 通道问题。
/// </summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _baseDir;

    /// <summary>
    /// Null until the first write. It stays open between writes and is replaced only by Rotate or
    /// cleared by Dispose.
    /// </summary>
    private StreamWriter? _writer = null;
    private string _currentDate = string.Empty;
    private readonly object _lock = new();

    public FileLoggerProvider(string baseDir)
    {
        _baseDir = baseDir;
        Directory.CreateDirectory(_baseDir);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>
    /// Failures from opening or writing the file are swallowed, so logging never throws into the
    /// caller. Flushing per line hands each line to the OS straight away instead of leaving it
    /// buffered.
    /// </summary>
    internal void WriteLine(string line)
    {
        lock (_lock)
        {
            try
            {
                var date = DateTime.Now.ToString("yyyy-MM-dd");
                if (date != _currentDate)
                    Rotate(date);
                _writer?.WriteLine(line);
                _writer?.Flush();
            }
            catch { /* 忽略日志写入失败 */ }
        }
    }

    private void Rotate(string newDate)
    {
        _writer?.Flush();
        _writer?.Dispose();
        _writer = null;
        var path = Path.Combine(_baseDir, $"lhm-service-{newDate}.log");
        // Append mode keeps earlier lines when the process restarts on the same day.
        // FileShare.Read lets other processes read the log while it is open.
        var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.SequentialScan);
        _writer = new StreamWriter(fs);
        // The date is recorded only once the file is open, so a failed open is retried on the next write.
        _currentDate = newDate;
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Always true here, so level filtering is left to the host's logging configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var msg = formatter(state, exception);
            // The level is left-aligned in 12 characters, so Information (11 letters) gets one
            // trailing space and the category columns line up.
            var line = $"[{ts}] [{logLevel,-12}] [{_category}] {msg}";
            if (exception != null)
                line += $"\n[{ts}] [EXCEPTION   ] {exception}";
            _provider.WriteLine(line);
        }
    }
}
