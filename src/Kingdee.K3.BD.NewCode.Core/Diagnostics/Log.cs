/*
 * Sectioned logging. Each Log instance carries a section name and forwards Debug and Error entries
 * to the ILogger installed on the current thread with Use, or to one shared default Logger when
 * none is installed. Use returns the previous logger, so a caller can put it back when its work
 * ends.
 */
using System;

namespace Kingdee.K3.BD.NewCode.Core.Diagnostics
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
    }

    /// <summary>
    /// 日志输出
    /// </summary>
    public interface ILogger
    {
        void Print(LogLevel level, string section, string message, Exception e);
    }

    /// <summary>
    /// 分节日志：写到当前线程上正在执行的请求的 ILogger，没有时写到默认 Logger。
    /// </summary>
    public class Log
    {
        private static readonly ILogger _default = new Logger();

        /// <summary>
        /// ThreadStatic means a logger installed on one thread is not seen by work running on other
        /// threads.
        /// </summary>
        [ThreadStatic]
        private static ILogger _current;

        public string Section { get; private set; }

        public Log(string section)
        {
            Section = section;
        }

        /// <summary>
        /// 设置当前线程的日志输出，返回之前的输出。
        /// </summary>
        public static ILogger Use(ILogger logger)
        {
            var old = _current;
            _current = logger;
            return old;
        }

        public void d(Func<string> message)
        {
            // The message delegate runs on every call; nothing here filters by level.
            Print(LogLevel.Debug, message(), null);
        }

        public void e(Exception e)
        {
            // A null exception gives a null message and a null exception.
            Print(LogLevel.Error, e?.Message, e);
        }

        private void Print(LogLevel level, string message, Exception e)
        {
            (_current ?? _default).Print(level, Section, message, e);
        }
    }
}
