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
    /// 默认日志：写到标准错误。
    /// </summary>
    public class Logger : ILogger
    {
        void ILogger.Print(LogLevel level, string section, string message, Exception e)
        {
            Print(level, section, message, e);
        }

        protected virtual void Print(LogLevel level, string section, string message, Exception e)
        {
            Console.Error.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss fff} {1} - {2} {3}", DateTime.Now, level.ToString().ToLower(), section, message)
                + (e == null ? "" : Environment.NewLine + e));
        }

        /// <summary>
        /// 一条日志记录
        /// </summary>
        public class Track
        {
            public DateTime Time { get; set; }
            public string Section { get; set; }
            public LogLevel Level { get; set; }
            public string Descriptor { get; set; }
            public Exception Exception { get; set; }
        }
    }

    /// <summary>
    /// 分节日志：写到当前线程上正在执行的请求的 ILogger，没有时写到默认 Logger。
    /// </summary>
    public class Log
    {
        private static readonly ILogger _default = new Logger();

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
            Print(LogLevel.Debug, message(), null);
        }

        public void e(Exception e)
        {
            Print(LogLevel.Error, e?.Message, e);
        }

        private void Print(LogLevel level, string message, Exception e)
        {
            (_current ?? _default).Print(level, Section, message, e);
        }
    }
}
