/*
 * Buffers the log lines of one web API call in a cache container that uses thread isolation, then
 * writes them as one row of T_UN_BARCODELOG on a background task when the call ends. PrintStart
 * puts a new KdLogContainer under the "LOG" key. While that entry exists, Print appends tracks to
 * it whenever a platform Context resolves, and otherwise writes to the platform log. PrintEnd
 * takes the container out and clears the key, then adds the serialized result as a last track. It
 * then formats the tracks with GetLogString and inserts them through Save. If the insert throws,
 * the formatted text and the error go to the platform log instead. Nothing is saved unless
 * PrintStart ran before PrintEnd on the same cache slot.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Internal;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDLogger : Logger
    {
        /// <summary>
        /// Used only to test whether a platform Context is registered, which decides between
        /// buffering and local output.
        /// </summary>
        private readonly HttpService Service;
        private readonly IRequestContext Request;

        /// <summary>
        /// Fetched on every access, so Print, PrintStart and PrintEnd all reach the same "LOG"
        /// entry in the "$$KdLog" container.
        /// </summary>
        private static CacheContainer Cache { get { return CacheContainer.GetContainer("$$KdLog", CacheIsolations.Thread); } }

        public KDLogger(HttpService service, IRequestContext request)
        {
            // Service is required because Print dereferences it on every call; request may be
            // null.
            Service = service ?? throw new ArgumentNullException(nameof(service));
            Request = request;
        }

        protected override void Print(LogLevel level, string section, string message, Exception e)
        {
            // The base logger always runs first; the rest of the method only decides where the
            // extra copy goes.
            base.Print(level, section, message, e);
            //如果在平台中，记录至BD中
            if (Service.Dependencies.GetService<Context>() is Context)
            {
                // A container exists only between PrintStart and PrintEnd; returning here keeps
                // the buffered message from also being printed locally.
                var log = Cache.Get<KdLogContainer>("LOG");
                if (log != null)
                {
                    log.Contents.Add(new Logger.Track { Time = DateTime.Now, Section = section, Level = level, Descriptor = message, Exception = e });
                    return;
                }
            }
            // Reached outside the platform, or when no call is being tracked.
            PrintLocal(level, section, message, e);
        }

        internal static void PrintStart(HttpService service, Context context, HttpMethod action, IRequestContext req)
        {
            if (action == null) return;
            // Methods named with a leading "$" get no container, so their PrintEnd finds nothing
            // and no row is saved.
            if (action.Name.StartsWith("$")) return;
            var param = req.Params;
            // The name is upper-cased, so "login" and "Login" match too; the request parameters of
            // these calls are replaced by a fixed label and never reach the log.
            switch (action.Name.ToUpper())
            {
                case "LOGIN": param = "登录"; break;
                case "LOGOUT": param = "注销"; break;
            }
            // EndTime starts equal to StartTime and is overwritten in PrintEnd; PkId is later
            // written to both FGUID and FBILLNO.
            var log = new KdLogContainer
            {
                PkId = Guid.NewGuid().ToString(),
                Method = action.Name, Version = action.Version,
                StartTime = DateTime.Now, EndTime = DateTime.Now,
                Creator = req.User.ID
            };
            log.Contents.Add(new Logger.Track { Time = DateTime.Now, Section = "Invoke Start", Level = LogLevel.Debug, Descriptor = param });
            // Replaces any container still left in the slot from an earlier call.
            Cache.Set("LOG", log);
        }
        internal static void PrintEnd(HttpService service, Context context, HttpMethod action, IRequestContext req, ReturnResult result)
        {
            if (action == null) return;
            var container = Cache.Get<KdLogContainer>("LOG");
            // The slot is cleared before the null check, so later Print calls fall back to local
            // output and a stale container can't leak into the next call.
            Cache.Set("LOG", null);
            if (container == null) return;
            container.Contents.Add(new Logger.Track { Time = DateTime.Now, Section = "Invoke End", Level = LogLevel.Debug, Descriptor = JsonConvert.Serialize(result) });
            container.EndTime = DateTime.Now;
            // The save runs on a thread-pool task so the response doesn't wait on the insert; the
            // container is no longer in the cache, so only this task uses it.
            new Task(() =>
            {
                try
                {
                    Save(context, container);
                }
                catch (Exception ex)
                {
                    // On failure the whole formatted log is still kept, at Info under the method
                    // name, followed by the exception itself.
                    PrintLocal(LogLevel.Info, container.Method, GetLogString(container), null);
                    PrintLocal(LogLevel.Error, "BarCode", "Write Log Error", ex);
                }
            }).Start();
        }
        /// <summary>
        /// One line per track: time with milliseconds, the elapsed milliseconds since the previous
        /// track (the first is measured from StartTime), lower-case level, section and descriptor.
        /// For example, StartTime 10:00:00.000, tracks at .250 and .2513 give [250] and [2],
        /// because Ceiling rounds 1.3 ms up.
        /// </summary>
        private static string GetLogString(KdLogContainer log)
        {
            var builder = new StringBuilder();
            var lastTime = log.StartTime;
            foreach (var track in log.Contents)
            {
                // This rewrites the Descriptor of the stored track itself, not a copy.
                if (string.IsNullOrWhiteSpace(track.Descriptor))
                {
                    if (track.Exception != null)
                        track.Descriptor = "Exception";
                    else
                        track.Descriptor = "";
                }
                builder.AppendFormat("{0} [{1}] {2} - {3} {4} ", track.Time.ToString("yyyy-MM-dd HH:mm:ss fff"), Convert.ToInt64(Math.Ceiling((track.Time - lastTime).TotalMilliseconds)), track.Level.ToString().ToLower(), track.Section, track.Descriptor).AppendLine();
                // Only the outer exception and one level of inner exception are written.
                if (track.Exception != null)
                {
                    builder.Append("Exception：").Append(track.Exception.Message).AppendLine();
                    builder.Append(track.Exception.StackTrace).AppendLine();
                    if (track.Exception.InnerException != null)
                    {
                        builder.Append("Inner Exception：").Append(track.Exception.InnerException.Message).AppendLine();
                        builder.Append(track.Exception.InnerException.StackTrace).AppendLine();
                    }
                }
                lastTime = track.Time;
            }
            return builder.ToString();
        }
        private static void Save(Context context, KdLogContainer log)
        {
            var logStr = GetLogString(log);
            // Takes one new key from the table's sequence; FirstOrDefault yields 0 if the sequence
            // returns none.
            var id = ServiceHelper.GetService<Kingdee.BOS.Contracts.IDBService>().GetSequenceInt64(context, "T_UN_BARCODELOG", 1).FirstOrDefault();
            // The form id is fixed, IMEI is left empty, and @uk fills both FGUID and FBILLNO.
            var sql = @"
                INSERT INTO T_UN_BARCODELOG(FID, FFORMID, FIMEI, FVERSION, FOPERATOR, FCONTENT, FBEGINTIME, FENDTIME, FCOSTTIME, FGUID, FMETHOD, FBILLNO)
                VALUES(@pk, 'UN_BarCodeLog', '', @version, @user, @content, @startime, @endtime, @costtime, @uk, @method, @uk)";
            var pars = new List<SqlParam>();
            KUtil.Add<long>(pars, "@pk", id);
            KUtil.Add<string>(pars, "@version", log.Version);
            KUtil.Add<long>(pars, "@user", log.Creator);
            KUtil.Add<string>(pars, "@content", logStr.ToString());
            KUtil.Add<DateTime>(pars, "@startime", log.StartTime);
            KUtil.Add<DateTime>(pars, "@endtime", log.EndTime);
            // Duration in whole milliseconds, rounded up: 1200.3 ms is stored as 1201.
            KUtil.Add<long>(pars, "@costtime", Convert.ToInt64(Math.Ceiling((log.EndTime - log.StartTime).TotalMilliseconds)));
            KUtil.Add<string>(pars, "@uk", log.PkId);
            KUtil.Add<string>(pars, "@method", log.Method);
            KSql.Execute(context, sql, pars);
        }
        /// <summary>
        /// Warn and Trace are written as Info, and only the Error case passes the exception along;
        /// a level not listed produces no output.
        /// </summary>
        private static void PrintLocal(LogLevel level, string section, string message, Exception e)
        {
            switch (level)
            {
                case LogLevel.Debug: Kingdee.BOS.Log.Logger.Debug(section, message); break;
                case LogLevel.Error: Kingdee.BOS.Log.Logger.Error(section, message, e); break;
                case LogLevel.Info: Kingdee.BOS.Log.Logger.Info(section, message); break;
                case LogLevel.Warn: Kingdee.BOS.Log.Logger.Info(section, message); break;
                case LogLevel.Trace: Kingdee.BOS.Log.Logger.Info(section, message); break;
            }
        }

        /// <summary>
        /// A per-call buffer; Contents is created in the constructor, so callers can Add without a
        /// null check.
        /// </summary>
        private class KdLogContainer
        {
            public string PkId { get; set; }
            public string Method { get; set; }
            public string Version { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public long Creator { get; set; }
            public List<Logger.Track> Contents { get; set; }
            public KdLogContainer()
            {
                Contents = new List<Logger.Track>();
            }
        }
    }
}
