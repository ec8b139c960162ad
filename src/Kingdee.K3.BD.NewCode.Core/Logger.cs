/*
 * Default ILogger that writes one line per entry to standard error: local time with milliseconds,
 * lowercase level, section and message, then the exception text on the following lines. The
 * interface method forwards to a protected virtual Print, so a subclass can redirect output. Track
 * is a plain record of one entry's time, section, level, text and exception.
 */
using System;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;

namespace Kingdee.K3.BD.NewCode.Core
{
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
            // The level is lowercased, so LogLevel.Warn prints as "warn".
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
}
