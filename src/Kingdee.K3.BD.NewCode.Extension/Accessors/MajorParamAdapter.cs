/*
 * Resolves a named parameter for one section and an optional object from a system table and a
 * per-object user table, caching both per database id in containers shared across instances. Get
 * asks GetParam for the best match, which prefers a user row for one of the object ids, then a
 * user row with an empty object, then a system row. GetValue then decodes the stored text as a
 * script, JSON or a plain constant. Once the shared user list exists, a thread refreshes it only
 * until it has set its flag in the thread cache. Subclasses fix the Section and may add object ids
 * and script variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Utils;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    internal abstract class MajorParamAdapter {
        /// <summary>
        /// Fixed base time: user rows must be modified after it to be read, and script timestamps
        /// count seconds from it.
        /// </summary>
        static readonly DateTime _time = new DateTime(2020, 12, 31);

        /// <summary>
        /// Case-insensitive comparer used to match a user row's ObjectId against the candidate ids.
        /// </summary>
        static readonly IgnoreCaseComparer _comparer = new IgnoreCaseComparer();

        private class IgnoreCaseComparer : IEqualityComparer<string> {
            public bool Equals(string x, string y) {
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj) {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// One decoded row. Id carries an S_ or U_ prefix, so system and user rows with the same
        /// FID stay distinct, and Timestamp is 0 for system rows.
        /// </summary>
        protected class MajorParam {
            public string Id { get; set; }

            public MajorSection Section { get; set; }

            public string KeyId { get; set; }

            public string Value { get; set; }

            public long Timestamp { get; set; }
        }

        protected class MajorUserParam : MajorParam {
            public string ObjectId { get; set; }
        }

        /// <summary>
        /// Static containers keyed by context.DBId, so every adapter instance for the same database
        /// shares them.
        /// </summary>
        private static CacheContainer cache_sys_param = CacheContainer.GetContainer("$$MajorSystemParam");

        private static CacheContainer cache_user_param = CacheContainer.GetContainer("$$MajorUserParam");

        private static CacheContainer cache_user_time = CacheContainer.GetContainer("$$MajorUserTime");

        /// <summary>
        /// Loads the whole system table on the first call for a database and caches it; later calls
        /// return the cached list without rereading. FVALUE is Base64 UTF-8 text, and FSECTION must
        /// parse to a MajorSection name or number or Enum.Parse throws.
        /// </summary>
        private List<MajorParam> GetSystemParams(Context context) {
            var data = cache_sys_param.Get<List<MajorParam>>(context.DBId);
            if (data == null) {
                data = new List<MajorParam>();
                var val = @"SELECT FID, FSECTION, FKEY, FVALUE FROM T_FENNORO_NCGD_MAJORPARAM";
                var recs = KSql.ExecuteDynamicObject(context, val);
                if (recs != null && recs.Count > 0) {
                    foreach (var rec in recs) {
                        data.Add(new MajorParam {
                            Section = (MajorSection)Enum.Parse(typeof(MajorSection), (string)rec["FSECTION"]),
                            KeyId = (string)rec["FKEY"],
                            Value = FromBase64((string)rec["FVALUE"]).NoneStr(),
                            Id = "S_" + (string)rec["FID"],
                            Timestamp = 0
                        });
                    }
                }
                cache_sys_param.Set(context.DBId, data);
            }
            return data;
        }

        /// <summary>
        /// Returns the shared user-parameter list for the database. It refreshes the list under a
        /// lock on the list itself, because other threads hold the same instance.
        /// </summary>
        private List<MajorUserParam> GetUserParams(Context context) {
            var time = cache_user_time.Get<DateTime>(context.DBId);
            var data = cache_user_param.Get<List<MajorUserParam>>(context.DBId);
            if (data == null) {
                data = new List<MajorUserParam>();
                cache_user_param.Set(context.DBId, data);
            }
            else if (KCache.Thread().Get<bool>("F1F35FA71FF5")) {
                return data;
            }
            lock (data) {
                // Drops cached rows whose FID no longer exists in the table, so deleted rows stop
                // matching. The step is skipped on an empty list, which has nothing to drop.
                if (data.Count > 0) {
                    var idsSql = @"SELECT FID, FMODIFYDATE FROM T_FENNORO_NCGD_MAJORPARAMV";
                    var recs = KSql.ExecuteDynamicObject(context, idsSql);
                    if (recs != null) {
                        data.RemoveAll(p => !recs.Any(x => "U_" + KUtil.Get<string>(x, "FID") == p.Id));
                    }
                }
                // Rows arrive in modify-date order, and each one replaces any cached row with the
                // same id and is appended, so the list ends ordered from oldest to newest change.
                // The filter uses _time, so every refresh rereads all rows modified after it.
                var val = @"SELECT FID, FSECTION, FOBJECT, FKEY, FVALUE, FMODIFYDATE FROM T_FENNORO_NCGD_MAJORPARAMV WHERE FMODIFYDATE > @time ORDER BY FMODIFYDATE";
                var sqlparams = new List<SqlParam>();
                sqlparams.Add<DateTime>("@time", _time);
                var changes = KSql.ExecuteDynamicObject(context, val, sqlparams);
                if (changes != null && changes.Count > 0) {
                    foreach (var change in changes) {
                        var id = (string)change["FID"];
                        data.RemoveAll(p => p.Id == "U_" + id);
                        data.Add(new MajorUserParam {
                            Section = (MajorSection)Enum.Parse(typeof(MajorSection), (string)change["FSECTION"]),
                            KeyId = (string)change["FKEY"],
                            Value = FromBase64((string)change["FVALUE"]).NoneStr(),
                            Id = "U_" + (string)change["FID"],
                            ObjectId = change["FOBJECT"].NoneStr(),
                            Timestamp = GetTimeStamp((DateTime)change["FMODIFYDATE"])
                        });
                        // Records the newest modify date seen so far in cache_user_time for this
                        // database.
                        time = (DateTime)change["FMODIFYDATE"];
                        cache_user_time.Set(context.DBId, time);
                    }
                }
            }
            // Marks this thread as refreshed so later calls on it skip the queries.
            KCache.Thread().Set("F1F35FA71FF5", true);
            return data;
        }

        /// <summary>
        /// Section must match exactly, while the key is compared ignoring case. LastOrDefault picks
        /// the most recently modified user row; for example, two matching rows modified at t1 and a
        /// later t2 yield the t2 row.
        /// </summary>
        private MajorParam GetParam(Context context, MajorSection section, string keyId, object objectId) {
            var ids = GetParamObjectValue(objectId);
            var userParams = GetUserParams(context);
            MajorParam param;
            lock (userParams) {
                param = userParams.LastOrDefault(x => x.Section == section && string.Equals(x.KeyId, keyId, StringComparison.OrdinalIgnoreCase) && ids.Contains(x.ObjectId, _comparer));
                if (param == null) {
                    param = userParams.LastOrDefault(x => x.Section == section && string.Equals(x.KeyId, keyId, StringComparison.OrdinalIgnoreCase) && x.ObjectId == "");
                }
            }
            // Falls back to the system table only when no user row matched; a null result here
            // makes Get return default(T).
            if (param == null) {
                param = GetSystemParams(context).LastOrDefault(x => x.Section == section && string.Equals(x.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
            }
            return param;
        }

        public abstract MajorSection Section { get; }

        public Context Context { get; }

        public MajorParamAdapter(Context context) {
            Context = context;
        }

        public T Get<T>(string keyId) {
            return Get<T>(keyId, null);
        }

        public T Get<T>(string keyId, object objectId) {
            var param = GetParam(Context, Section, keyId, objectId);
            if (param == null) return default(T);
            return GetValue<T>(param, objectId);
        }

        /// <summary>
        /// Candidate object ids for matching user rows; the base uses only the object's string
        /// form, and MajorScanParamAdapter adds an alias.
        /// </summary>
        protected virtual string[] GetParamObjectValue(object objectId) {
            return new string[] { objectId.NoneStr() };
        }

        /// <summary>
        /// Chooses the decoder by a case-insensitive prefix, checking script before JSON; any other
        /// text goes to Convert.
        /// </summary>
        private T GetValue<T>(MajorParam param, object objectId) {
            var value = param.Value;
            if (value == null) return default(T);
            if (value.StartsWith("/*script*/", StringComparison.OrdinalIgnoreCase)) {
                return GetValueByScript<T>(param, objectId);
            }
            if (value.StartsWith("/*json*/", StringComparison.OrdinalIgnoreCase)) {
                return GetValueByJson<T>(param, objectId);
            }
            return GetValueByConst<T>(param, objectId);
        }

        private T GetValueByConst<T>(MajorParam param, object objectId) {
            return param.Value.Convert<T>();
        }

        private T GetValueByJson<T>(MajorParam param, object objectId) {
            return param.Value.Substring("/*json*/".Length).FromJsonString<T>();
        }

        /// <summary>
        /// Runs the text after the marker as a script named by the row's Id and carrying its
        /// Timestamp. It exposes Context as the variable context, lets subclasses add variables
        /// before execution, and converts the result; a null result gives default(T).
        /// </summary>
        private T GetValueByScript<T>(MajorParam param, object objectId) {
            var script = new TxtactScript(new PythonContext {
                Section = "KdParam",
                Name = param.Id,
                Content = param.Value.Substring("/*script*/".Length),
                Timestamp = param.Timestamp
            });
            script.Scope.SetVariable("context", Context);
            FromParamScoped(script, param, objectId);
            var rst = script.Execute();
            if (rst == null) return default(T);
            return rst.Convert<T>();
        }

        /// <summary>
        /// Hook for subclasses to add script variables; it is called after context is set and
        /// before the script runs.
        /// </summary>
        protected virtual void FromParamScoped(TxtactScript script, MajorParam param, object objectId) {
        }

        /// <summary>
        /// Whole seconds since _time; a row modified one day after it gets 86400.
        /// </summary>
        protected long GetTimeStamp(DateTime time) {
            return Convert.ToInt64((time - _time).TotalSeconds);
        }

        /// <summary>
        /// Decodes stored Base64 as UTF-8. Blank input yields an empty string, while malformed
        /// Base64 throws FormatException.
        /// </summary>
        protected string FromBase64(string text) {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var data = Convert.FromBase64String(text);
            return System.Text.Encoding.UTF8.GetString(data);
        }
    }
}
