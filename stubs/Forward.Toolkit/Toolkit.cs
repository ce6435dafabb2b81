// Stand-in for Forward.Toolkit: small helpers (null object calls, resettable lazy values, logging
// through NLog, timing).
using System;
using System.Diagnostics;
using NLog;

namespace Forward.Toolkit
{
    public static class NullObject
    {
        public static void Do<T>(T obj, Action<T> action) where T : class
        {
            if (obj != null) action(obj);
        }
    }

    /// <summary>A lazy value that can be dropped and made again on the next read.</summary>
    public class LazyEx<T>
    {
        private readonly Func<T> _factory;
        private readonly object _lock = new object();
        private Lazy<T> _lazy;

        public LazyEx(Func<T> factory)
        {
            _factory = factory;
            _lazy = new Lazy<T>(factory);
        }

        public T Value
        {
            get { lock (_lock) return _lazy.Value; }
        }

        public bool IsValueCreated
        {
            get { lock (_lock) return _lazy.IsValueCreated; }
        }

        public void InvalidateValue()
        {
            lock (_lock) _lazy = new Lazy<T>(_factory);
        }
    }

    /// <summary>Writes to the NLog logger named after the toolkit.</summary>
    public static class NLoggerWrapper
    {
        private static readonly Logger Logger = LogManager.GetLogger("NetExam");

        public static void Log(string format, params object[] args)
        {
            Logger.Info(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void Error(string message, Exception exception)
        {
            Logger.Error(exception, message);
        }
    }

    /// <summary>Logs how long the block took when disposed.</summary>
    public sealed class PerformanceCheck : IDisposable
    {
        private readonly Func<TimeSpan, string> _message;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public PerformanceCheck(Func<TimeSpan, string> message)
        {
            _message = message;
        }

        public void Dispose()
        {
            _watch.Stop();
            NLoggerWrapper.Log(_message(_watch.Elapsed));
        }
    }
}
