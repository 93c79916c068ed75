/*
 * Appends every log entry of Debug level or above as one line of plain text to a single file. The
 * provider creates the folder up front and gives each logger it creates the same path and the same
 * lock object. Writes from all categories are therefore serialized within the process and their
 * lines never interleave. Each write opens and closes the file, so Dispose has nothing to release.
 */
using Microsoft.Extensions.Logging;

public class FileLoggerProvider : ILoggerProvider
{
    private readonly string _filePath;
    private readonly object _lock = new();

    public FileLoggerProvider(string filePath)
    {
        _filePath = filePath;
        var dir = Path.GetDirectoryName(filePath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(_filePath, categoryName, _lock);

    public void Dispose() { }

    private class FileLogger : ILogger
    {
        private readonly string _filePath;
        private readonly string _category;
        private readonly object _lock;

        public FileLogger(string filePath, string category, object lockObj)
        {
            _filePath = filePath;
            _category = category;
            _lock = lockObj;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Trace is the only level below Debug, so it is the only one dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // The timestamp is in local time. An exception, if any, follows on its own lines as
            // its full ToString text.
            var message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {_category}: {formatter(state, exception)}";
            if (exception != null) message += Environment.NewLine + exception;
            lock (_lock) { File.AppendAllText(_filePath, message + Environment.NewLine); }
        }
    }
}
