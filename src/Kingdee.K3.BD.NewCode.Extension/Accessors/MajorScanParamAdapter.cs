/*
 * Adapter for the SC section that ties parameters to a scan configuration. An object id may be a
 * configuration's numeric id or its bill number. GetConfigurationFromCache resolves it to the
 * loaded UN_SCAN form object, which lets a user row keyed by either form match and is given to
 * scripts as the variable sc. Loaded configurations are cached per database, and a cached one is
 * checked against its database modify date once per thread before it is reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Extension.Internal;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    internal class MajorScanParamAdapter : MajorParamAdapter {
        static readonly DateTime _time = new DateTime(2020, 12, 31);

        static CacheContainer cache = CacheContainer.GetContainer("$$Major_Adapter_Scane");
        public override MajorSection Section => MajorSection.SC;

        public MajorScanParamAdapter(Context context) : base(context) { }

        /// <summary>
        /// For a found configuration, both its id and its bill number become candidates; for
        /// example, object "SC001" with Id 42 gives {"42", "SC001"}. Otherwise only the object's
        /// string form is used.
        /// </summary>
        protected override string[] GetParamObjectValue(object objectId) {
            if (!objectId.IsNullOrEmptyOrWhiteSpace()) {
                var conf = GetConfigurationFromCache(objectId);
                if (conf != null) {
                    return new string[] { conf.Get<int>("Id").ToString(), conf.Get<string>("FBillNo") };
                }
            }
            return new string[] { objectId.NoneStr() };
        }

        /// <summary>
        /// When the configuration is found, scripts see it as sc, wrapped in DynamicObjectResolver.
        /// </summary>
        protected override void FromParamScoped(TxtactScript script, MajorParam param, object objectId) {
            if (!objectId.IsNullOrEmptyOrWhiteSpace()) {
                var conf = GetConfigurationFromCache(objectId);
                if (conf != null) {
                    script.Scope.SetVariable("sc", new DynamicObjectResolver(conf));
                }
            }
            base.FromParamScoped(script, param, objectId);
        }

        /// <summary>
        /// Reads the id, bill number and modify date of the first row matching either the id or the
        /// number. When no row matches, it returns the input converted to both forms, with _time as
        /// the date.
        /// </summary>
        private Tuple<int, string, DateTime> GetConfigurationBase(object objectId) {
            var sql = "SELECT TOP 1 FID, FBILLNO, FMODIFYDATE FROM T_SCANCONFIGURATION WHERE (FID = @id OR FBILLNO = @no)";
            var tmpl = new List<SqlParam>();
            tmpl.Add<int>("@id", objectId.Convert<int>());
            tmpl.Add<string>("@no", objectId.Convert<string>());
            var data = KSql.ExecuteDynamicObject(Context, sql, tmpl).FirstOrDefault();
            if (data != null) {
                return new Tuple<int, string, DateTime>(
                    data.Get<int>("FID"),
                    data.Get<string>("FBILLNO"),
                    data.Get<DateTime>("FMODIFYDATE")
                    );
            }
            return new Tuple<int, string, DateTime>(
                objectId.Convert<int>(),
                objectId.Convert<string>(),
                _time
                );
        }

        /// <summary>
        /// Non-numeric input leaves id at 0, so matching then relies on the bill number.
        /// </summary>
        private DynamicObject GetConfigurationFromCache(object objectId) {
            string no = string.Empty;
            int id = 0;
            no = objectId.NoneStr();
            int.TryParse(no, out id);
            var data = cache.Get<List<DynamicObject>>(Context.DBId);
            if (data == null) {
                data = new List<DynamicObject>();
                cache.Set(Context.DBId, data);
            }
            // Locked on the shared list because all adapters for the database use the same
            // instance.
            lock (data) {
                var res = data.FirstOrDefault(p => p.Get<int>("Id") == id || string.Equals(p.Get<string>("FBillNo"), no, StringComparison.OrdinalIgnoreCase));
                if (res != null) {
                    string key = "CF48375207B0-" + res.Get<int>("Id").ToString();
                    if (KCache.Thread().Get<bool>(key)) {
                        return res;
                    }
                    // A cached object is reused only while its modify date equals the database's;
                    // otherwise it is removed and reloaded below. The per-id thread flag skips
                    // this check for the rest of the thread.
                    var baseInfo = GetConfigurationBase(res.Get<int>("Id"));
                    var modifyDate = res.Get<DateTime>("FModifyDate");
                    if (baseInfo.Item3 == modifyDate) {
                        KCache.Thread().Set(key, true);
                    }
                    else {
                        data.Remove(res);
                        res = null;
                    }
                }
                // Loads the full form object by the resolved FID and caches it. If nothing loads,
                // null is returned and callers use the raw object id.
                if (res == null) {
                    var form = MetaDataServiceHelper.GetFormMetaData(Context, "UN_SCAN");
                    var baseInfo = GetConfigurationBase(objectId);
                    res = BusinessDataServiceHelper.LoadSingle(Context, baseInfo.Item1, form.BusinessInfo.GetDynamicObjectType());
                    if (res != null) {
                        data.Add(res);
                        string key = "CF48375207B0-" + res.Get<int>("Id").ToString();
                        KCache.Thread().Set(key, true);
                    }
                }
                return res;
            }
        }
    }
}
