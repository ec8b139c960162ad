/*
 * Records one database call as an array of 17 text slots, indexed by the public int constants and
 * named by the parallel Keys array. The slots cover session, user, organisation, data center,
 * database type, method, command, parameters, result, error details and timing. The static Tracket
 * wrappers build a record only when Track<Track>.Listeners.Any is true, fill the context slots and
 * begin time, and run the caller's delegate with that record or with null. Any exception is
 * recorded and rethrown, and a finally block sets the end time and hands the record to
 * Track<Track>.Transmit, so every delegate must treat its argument as possibly null.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    public static partial class KSql
    { 
        /// <summary>
        /// 数据库命令日志监控类
        /// </summary>
        public class Track
        {
            /// <summary>
            /// Slot indexes into Items. Each value 0 to 16 matches the position of the same name in
            /// Keys, and MAX_COUNT (17) is the array length. Adding a slot therefore means adding a
            /// constant and a Keys entry, and raising MAX_COUNT, all together.
            /// </summary>
            public static readonly int 
                SESSIONID = 0,
                USER_ID = 1,
                USER_NAME = 2,
                ORG_ID = 3,
                ORG_NAME = 4,
                DATACENTERNAME = 5,
                DBTYPE = 6,
                METHOD = 7,
                COMMAND = 8,
                PARAMS = 9,
                RESULT = 10,
                ERROR_SOURCE = 11,
                ERROR_MESSAGE = 12,
                ERROR_STACKTRACE = 13,
                BEGIN_TIME = 14,
                END_TIME = 15,
                USE_TIME = 16,
                MAX_COUNT = 17;

            /// <summary>
            /// Slot names in index order, so Keys[Track.COMMAND] is "COMMAND" and Keys.Length
            /// equals MAX_COUNT.
            /// </summary>
            public static string[] Keys { get; } = new string[] { "SESSIONID", "USER_ID", "USER_NAME", "ORG_ID", "ORG_NAME", "DATACENTERNAME", "DBTYPE", "METHOD", "COMMAND", "PARAMS", "RESULT", "ERROR_SOURCE", "ERROR_MESSAGE", "ERROR_STACKTRACE", "BEGIN_TIME", "END_TIME", "USE_TIME" };

            /// <summary>
            /// A slot that is never set stays null. The setter is public, so if this is replaced by
            /// an array shorter than MAX_COUNT, Get and Set throw IndexOutOfRangeException for the
            /// missing indexes.
            /// </summary>
            public string[] Items { get; set; }

            public string this[int index]
            {
                get { return Get(index); }

                set { Set(index, value); }
            }

            /// <summary>
            /// Kept apart from the BEGIN_TIME text so EndTime can compute the elapsed time without
            /// parsing it back; it stays null until BeginTime is set.
            /// </summary>
            private DateTime? beginTime = null;

            public Track()
            {
                this.Items = new string[Track.MAX_COUNT];
            }

            /// <summary>
            /// 执行方法
            /// </summary>
            public string Method { set { Set(Track.METHOD, value); } }

            /// <summary>
            /// 执行命令
            /// </summary>
            public string Command
            {
                set
                {
                    // Blank values are ignored. A later non-blank value is appended on a new line,
                    // so one record can hold several statements: setting "A" and then "B" leaves
                    // "A", a newline, then "B".
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        if (!string.IsNullOrWhiteSpace(this[Track.COMMAND]))
                        {
                            this[Track.COMMAND] = this[Track.COMMAND] + Environment.NewLine + value;
                        }
                        else { this[Track.COMMAND] = value; }
                    }
                }
            }

            /// <summary>
            /// 执行参数
            /// </summary>
            public IEnumerable<SqlParam> Params
            {
                set
                {
                    if (value != null)
                    {
                        // Each parameter is written as name=value and the pairs are joined by
                        // semicolons, with null values shown as Null, e.g. @id=5;@name=Null. Each
                        // assignment adds one such line, and a null sequence adds nothing.
                        string text = string.Join(";", value.Select((SqlParam p) => p.Name + "=" + ((p.Value == null) ? "Null" : p.Value)));

                        if (!string.IsNullOrWhiteSpace(this[Track.PARAMS]))
                        {
                            this[Track.PARAMS] = this[Track.PARAMS] + Environment.NewLine + text;
                        }
                        else { this[Track.PARAMS] = text; }

                    }
                }
            }

            /// <summary>
            /// 开始时间
            /// </summary>
            public DateTime BeginTime
            {
                set
                {
                    this.beginTime = value;
                    // Stored as text with millisecond precision, in year-month-day
                    // hour:minute:second.fff order.
                    Set(Track.BEGIN_TIME, value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }
            }

            /// <summary>
            /// 结束时间
            /// </summary>
            public DateTime EndTime
            {
                set
                {
                    Set(Track.END_TIME, value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    // USE_TIME is written only if BeginTime was set first. It is the elapsed
                    // milliseconds rounded up, so 12.3 ms becomes "13". A span longer than
                    // int.MaxValue milliseconds makes Convert.ToInt32 throw OverflowException.
                    if (this.beginTime.HasValue)
                    {
                        TimeSpan dt = value.Subtract(this.beginTime.Value);
                        Set(Track.USE_TIME, Convert.ToInt32(Math.Ceiling(dt.TotalMilliseconds)).ToString());
                    }
                }
            }

            /// <summary>
            /// 日志跟踪-上下文信息
            /// </summary>
            /// <param name="context"></param>
            public void Tracket(Context context)
            {
                // A null context leaves all seven context slots null.
                if (context != null)
                {
                    Set(Track.SESSIONID, context.SessionId);
                    Set(Track.USER_ID, context.UserId.ToString());
                    Set(Track.USER_NAME, context.UserName);
                    Set(Track.ORG_ID, context.CurrentOrganizationInfo.ID.ToString());
                    Set(Track.ORG_NAME, context.CurrentOrganizationInfo.Name);
                    Set(Track.DATACENTERNAME, context.DataCenterName);
                    Set(Track.DBTYPE, context.DatabaseType.ToString());
                }
            }

            /// <summary>
            /// 日志跟踪-异常信息
            /// </summary>
            /// <param name="e"></param>
            public void Tracket(Exception e)
            {
                // A null exception leaves the three error slots as they were.
                if (e != null)
                {
                    Set(Track.ERROR_SOURCE, e.Source);
                    Set(Track.ERROR_MESSAGE, e.Message);
                    Set(Track.ERROR_STACKTRACE, e.StackTrace);
                }
            }

            public static T Tracket<T>(Context context, Func<Track, T> action)
            {
                Track track = null;
                // With no listener registered, no record is built and the delegate receives null.
                if (Track<Track>.Listeners.Any)
                {
                    track = new Track();
                    track.Tracket(context);
                    track.BeginTime = DateTime.Now;
                }
                try
                {
                    // The finally block runs after the return value has been computed, so END_TIME
                    // and USE_TIME cover the delegate's whole run.
                    return action(track);
                }
                catch (Exception ex)
                {
                    if (track != null) track.Tracket(ex);
                    // The bare throw keeps the original stack trace. The finally block still
                    // transmits the record, now with its error slots filled.
                    throw;
                }
                finally
                {
                    if (track != null)
                    {
                        track.EndTime = DateTime.Now;
                        // Reached on both success and failure, so each tracked call is transmitted
                        // exactly once.
                        Track<Track>.Transmit(track);
                    }
                }
            }

            /// <summary>
            /// Same flow as the generic overload, for delegates that return nothing.
            /// </summary>
            public static void Tracket(Context context, Action<Track> action)
            {
                Track track = null;
                if (Track<Track>.Listeners.Any)
                {
                    track = new Track();
                    track.Tracket(context);
                    track.BeginTime = DateTime.Now;
                }
                try
                {
                    action(track);
                }
                catch (Exception ex)
                {
                    if (track != null) track.Tracket(ex);
                    throw;
                }
                finally
                {
                    if (track != null)
                    {
                        track.EndTime = DateTime.Now;
                        Track<Track>.Transmit(track);
                    }
                }
            }

            /// <summary>
            /// The index is not checked here beyond the array's own bounds; an index outside 0 to
            /// 16 throws IndexOutOfRangeException.
            /// </summary>
            public void Set(int index, string value) 
            {
                this.Items[index] = value; 
            }

            public string Get(int index)
            {
                return this.Items[index];
            }
        }
    }
}
