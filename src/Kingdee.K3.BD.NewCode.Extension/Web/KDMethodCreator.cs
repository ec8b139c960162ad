/*
 * Resolves web API methods for an event and a set of codes into HttpMethod objects, keeping built
 * methods in a service-wide cache keyed by row FID. The public GetMethod asks FindMethodList for
 * matching ids and modify times. It reuses a cached method whose Timestamp equals the row's, and
 * otherwise loads the full row with FindMethodItem and builds it according to FMETHODTYPE.
 * T_RXJD_NCGD_WEBAPISET is searched first, and T_BD_BRC_ADDIN_WEBAPI only when that search yields
 * no rows. KSQL and PYTHON content from the first table is stored as Base64 spread over FCONTENT
 * and FC0–FC9, and is joined and decoded before use.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public static class KDMethodCreator
    {
        /// <summary>
        /// Fixed reference point for GetTimeStamp; only equality of the derived values matters for
        /// cache checks.
        /// </summary>
        private static readonly DateTime _time = new DateTime(2020, 12, 31);
        //拆分份数
        private static readonly int SPLIT_COUNT = 10;

        /// <summary>
        /// Returns null, not an empty list, when no rows match; rows whose definition can't be
        /// built are skipped, so the list can be shorter than the rows, in query order.
        /// </summary>
        public static List<HttpMethod> GetMethod(Context context, string evt, params string[] code)
        {
            var loads = new List<HttpMethod>();
            // Shared across requests; the key is the FID as a string.
            var contain = CacheContainer.GetContainer("$$KDMethod", CacheIsolations.Service);
            var datas = FindMethodList(context, evt, code);
            if (datas == null || datas.Count == 0)
                return null;
            foreach (var data in datas)
            {
                string pk = KUtil.Get<string>(data, "FID");
                long ts = GetTimeStamp(KUtil.Get<DateTime>(data, "FMODIFYTIME"));
                var rt = contain.Get<HttpMethod>(pk);
                // A changed FMODIFYTIME gives a different timestamp, so an edited definition is
                // rebuilt instead of served from cache.
                if (rt != null && ts == rt.Timestamp)
                    loads.Add(rt);
                else
                {
                    // data["FID"] is passed untyped on purpose: an int selects the
                    // T_BD_BRC_ADDIN_WEBAPI lookup and a string the T_RXJD_NCGD_WEBAPISET lookup.
                    rt = GetMethod(context, data["FID"]);
                    if (rt != null)
                    {
                        loads.Add(rt);
                        // Only successfully built methods are cached; a null result is queried
                        // again on the next call.
                        contain.Set(pk, rt);
                    }
                }
            }
            return loads;
        }

        /// <summary>
        /// 获取接口详情（注意调用要另外分析异常处理）
        /// </summary>
        /// <param name="context">上下文</param>
        /// <param name="codeId">接口ID主键，类型是int时，本体。类型是string时，跨组织。</param>
        /// <returns>返回null时，不存在。</returns>
        private static HttpMethod GetMethod(Context context, object codeId)
        {
            var data = FindMethodItem(context, codeId).FirstOrDefault();
            if (data == null) return null;
            HttpMethod rt;
            string component = KUtil.Get<string>(data, "FCOMPONENT");
            // COMPONENT needs a component name and returns null without one. KSQL and PYTHON use
            // the named component's type if given, else KSqlRunAction or KScriptRunAction, with
            // FCONTENT as the script. Any other type returns null.
            switch (KUtil.Get<string>(data, "FMETHODTYPE"))
            {
                case "COMPONENT":
                    if (!string.IsNullOrWhiteSpace(component))
                    {
                        try
                        {
                            var method = new Component(component);
                            rt = new HttpMethod { Prototype = method.Prototype };
                        }
                        catch
                        {
                            // Any construction failure is replaced by an exception that names only
                            // the component.
                            throw new Exception("Unable to instantiate custom component: " + component);
                        }
                    }
                    else
                        return null;
                    break;
                case "KSQL":
                    var sm = new HttpScriptMethod();
                    if (!string.IsNullOrWhiteSpace(component))
                        sm.Prototype = new Component(component).Prototype;
                    else
                        sm.Prototype = typeof(KSqlRunAction);
                    sm.Script = KUtil.Get<string>(data, "FCONTENT");
                    rt = sm;
                    break;
                case "PYTHON":
                    var pm = new HttpScriptMethod();
                    if (!string.IsNullOrWhiteSpace(component))
                        pm.Prototype = new Component(component).Prototype;
                    else
                        pm.Prototype = typeof(KScriptRunAction);
                    pm.Script = KUtil.Get<string>(data, "FCONTENT");
                    rt = pm;
                    break;
                default: return null;
            }
            rt.Name = KUtil.Get<string>(data, "FNUMBER");
            rt.Event = KUtil.Get<string>(data, "FEVENTTYPE");
            rt.Descriptor = KUtil.Get<string>(data, "FNAME");
            // Every method built here gets the APP role regardless of row data.
            rt.Role = HttpRoles.APP;
            //修改时间
            rt.Timestamp = GetTimeStamp(KUtil.Get<DateTime>(data, "FMODIFYTIME"));
            return rt;
        }

        private static long GetTimeStamp(DateTime time)
        {
            // Whole seconds since the reference date; one day and 30 seconds after it gives 86430,
            // with fractional seconds rounded by Convert.ToInt64.
            return Convert.ToInt64((time - _time).TotalSeconds);
        }

        /// <summary>
        /// 查询接口列表
        /// </summary>
        /// <param name="evt">Web API 事件，可以为"before_invoke", "invoke", "after_invoke"。</param>
        private static DynamicObjectCollection FindMethodList(Context context, string evt, params string[] code)
        {
            //EV兼容WebAPISET未初始化的情况，当WebAPISET数据不符合要求时，再从EV里查找。
            bool lsEV, lsWS;
            // Either table may be absent, so each query runs only when its table exists.
            lsEV = KSql.IsExistsTableCache(context, "T_BD_BRC_ADDIN_WEBAPI");
            lsWS = KSql.IsExistsTableCache(context, "T_RXJD_NCGD_WEBAPISET");

            DynamicObjectCollection data = null;
            // For codes {"A","B"} this yields "@code0,@code1", matching the names GetListParams
            // creates.
            string inCodes = string.Join(",", code.Select((p, i) => "@code" + i.ToString()));
            //WS
            if (lsWS == true)
            {
                var spw = GetListParams(evt, code);
                string andDev = "";
                // With a devenv query value, only rows whose FDEVCODE is the fixed value or that
                // value are considered.
                if (HttpContext.Current != null)
                {
                    string devEv = Util.Convert<string>(HttpContext.Current.Request.QueryString["devenv"]);
                    if (!string.IsNullOrWhiteSpace(devEv)) //指定环境，忽略线上
                    {
                        andDev = " AND FDEVCODE IN('UnionWare', @devenv)";
                        spw.Add(new SqlParam("@devenv", KDDbType.String, devEv));
                    }
                }
                // One row per FNUMBER is kept: the highest FTYPE wins, and ties go to the largest
                // FID.
                string sw = string.Format(@"
                SELECT x.FID, x.FMODIFYTIME FROM (
                SELECT FID, FMODIFYDATE AS FMODIFYTIME, ROW_NUMBER() OVER(PARTITION BY FNUMBER ORDER BY FTYPE DESC, FID DESC) AS FROWID FROM T_RXJD_NCGD_WEBAPISET 
                WHERE FSTATUS = '1' AND FEVENTTYPE = @evt AND FNUMBER IN({0}) {1}) x
                WHERE x.FROWID = 1", inCodes, andDev);
                data = KSql.ExecuteDynamicObject(context, sw, spw);
            }
            if (lsEV == true)
            {
                if (data == null || data.Count == 0) //找到一个项目则返回，如果在WS里开发的方法需要覆盖EV行为，请先停用原生EV WebAPI（创建时可用「从模板创建」快速复制）。
                {
                    string sv = string.Format(@"
                SELECT FID, FMODIFYTIME FROM T_BD_BRC_ADDIN_WEBAPI WHERE FENABLE = '1' AND FEVENTTYPE = @evt AND FNUMBER IN({0})", inCodes);
                    // Because the fallback runs only when the first table returned nothing, codes
                    // found there hide every code of this call from the second table.
                    data = KSql.ExecuteDynamicObject(context, sv, GetListParams(evt, code));
                }
            }
            // Null when neither table exists.
            return data;
        }

        private static List<SqlParam> GetListParams(string evt, string[] code)
        {
            var pars = new List<SqlParam> { new SqlParam("@evt", KDDbType.String, evt) };
            for (int i = 0; i < code.Length; i++)
                pars.Add(new SqlParam("@code" + i.ToString(), KDDbType.String, code[i]));
            return pars;
        }

        /// <summary>
        /// An int id reads T_BD_BRC_ADDIN_WEBAPI, with the name taken in the user's locale; the
        /// inner join drops rows that have no name in that locale. A string id reads
        /// T_RXJD_NCGD_WEBAPISET, and any other type returns null.
        /// </summary>
        private static DynamicObjectCollection FindMethodItem(Context context, object codeId)
        {
            DynamicObjectCollection data = null;
            if (codeId is int)
            {
                string sv = @"
                SELECT v.FNUMBER, u.FNAME, v.FMETHODTYPE, v.FEVENTTYPE, v.FCOMPONENT, v.FCONTENT, v.FMODIFYTIME
                FROM T_BD_BRC_ADDIN_WEBAPI v
                INNER JOIN T_BD_BRC_ADDIN_WEBAPI_L u ON(v.FID = u.FID AND u.FLocaleID = @local)
                WHERE v.FID = @code";
                var spv = new List<SqlParam>
                {
                    new SqlParam("@local", KDDbType.Int32, context.UserLocale.LCID),
                    new SqlParam("@code", KDDbType.Int32, codeId)
                };
                data = KSql.ExecuteDynamicObject(context, sv, spv);
            }
            else if (codeId is string)
            {
                // The FC0–FC9 columns are selected only when FC0 exists, which lets FormCombine64
                // see them as properties.
                bool lsCm = KSql.IsExistTableFieldCache(context, "T_RXJD_NCGD_WEBAPISET", "FC0");
                string sw = @"
                SELECT v.FNUMBER, v.FNAME, v.FMETHODTYPE, v.FEVENTTYPE, v.FCOMPONENT, v.FCONTENT,"
                                + (lsCm ? "FC0, FC1, FC2, FC3, FC4, FC5, FC6, FC7, FC8, FC9," : "") + @" v.FMODIFYDATE AS FMODIFYTIME
                FROM T_RXJD_NCGD_WEBAPISET v
                WHERE v.FID = @code";
                var spw = new List<SqlParam>
                {
                    new SqlParam("@code", KDDbType.String, codeId)
                };
                data = KSql.ExecuteDynamicObject(context, sw, spw);

                if (data != null && data.Count() > 0)
                {
                    // Only KSQL and PYTHON rows from this table are decoded; content from the
                    // other table is used as stored.
                    foreach (var item in data)
                    {
                        string type = KUtil.Get<string>(item, "FMETHODTYPE");
                        if (type == "KSQL" || type == "PYTHON")
                        {
                            //拼接64位内容，再解码。
                            FormCombine64(item);
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// base64编码的文本进行解码操作
        /// </summary>
        /// <param name="content">需要解码的文本字符串</param>
        private static string FromBase64(string content)
        {
            // Blank input becomes an empty string; otherwise the bytes are read as UTF-8, and
            // input that isn't valid Base64 throws FormatException.
            if (string.IsNullOrWhiteSpace(content)) return "";
            byte[] vals = Convert.FromBase64String(content);
            return Encoding.UTF8.GetString(vals);
        }

        public static void FormCombine64(DynamicObject data)
        {
            StringBuilder str = new StringBuilder();
            str.Append(data["FCONTENT"]);
            // Appends FC0 onward, stopping at the first missing column or after SPLIT_COUNT
            // pieces; FCONTENT "ab", FC0 "cd", FC1 "" joins to "abcd", which is decoded once as a
            // whole.
            for (int i = 0; i < SPLIT_COUNT && data.DynamicObjectType.Properties.Contains("FC" + i.ToString()); i++)
            {
                str.Append(Util.NoneStr(data["FC" + i.ToString()]));
            }

            data["FCONTENT"] = FromBase64(str.ToString());
        }
    }
}
