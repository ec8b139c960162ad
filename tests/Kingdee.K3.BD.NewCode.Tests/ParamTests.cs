/*
 * Tests of parameter lookup through MajorParamAccessor and hotspot dispatch through
 * HotspotContainer. The helpers write parameter rows with base64-encoded values, either into a
 * system table or into a user table that can tie a value to an object. Lookups are checked for
 * precedence, case, JSON and script values, defaults and request caching. The hotspot test
 * registers the two actions defined here and checks which components run and in what order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using Kingdee.K3.BD.NewCode.Extension.Hotspots;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    /// <summary>
    /// 调用方的热点组件：记下参数并改写结果。
    /// </summary>
    public class AppendHotspot : HotspotAction
    {
        /// <summary>
        /// Appends "+tag" to the running result and sets Cancel from the "stop" parameter. The
        /// hotspot test shows a Cancel set here does not stop the components queued after it.
        /// </summary>
        public override void Invoke(HotspotEvent param)
        {
            param.Result = param.Result + "+" + param.Parameters.Get<string>("tag");
            param.Cancel = param.Parameters.Get<bool>("stop");
        }
    }

    public class UpperHotspot : HotspotAction
    {
        public override void Invoke(HotspotEvent param)
        {
            param.Result = param.Result.ToString().ToUpper();
        }
    }

    public class ParamTests
    {
        /// <summary>
        /// Encodes text as base64 of its UTF-8 bytes, which is how both parameter tables store
        /// values.
        /// </summary>
        private static string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        private static string System(string id, string section, string key, string value) =>
            string.Format("INSERT INTO T_FENNORO_NCGD_MAJORPARAM VALUES ('{0}', '{1}', '{2}', '{3}');", id, section, key, B(value));

        /// <summary>
        /// Deletes any earlier row with the same id first. Calling it again with a later date
        /// therefore replaces the value instead of adding a second row.
        /// </summary>
        internal static string User(string id, string section, string obj, string key, string value, string date = "2026-01-01 00:00:00") =>
            string.Format("DELETE FROM T_FENNORO_NCGD_MAJORPARAMV WHERE FID = '{0}'; INSERT INTO T_FENNORO_NCGD_MAJORPARAMV VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}');", id, section, obj, key, B(value), date);

        [Fact]
        public void GeneralParametersFromSystemUserJsonAndScript()
        {
            using (var db = new TestDb(System("1", "GR", "Plain", "sys") + System("2", "GR", "Shadowed", "sys") + System("3", "GR", "ForObject", "sys")
                + System("4", "GR", "Json", "/*json*/{\"a\":[1,2]}") + System("5", "GR", "Script", "/*script*/context.UserName + '-' + str(1 + 2)")
                + User("U1", "GR", "", "Shadowed", "user") + User("U2", "GR", "OBJ", "ForObject", "object") + User("U3", "GR", "", "ForObject", "user")))
            {
                db.Context.DBId = Guid.NewGuid().ToString();
                // Key matching ignores case, so "plain" finds the row stored as Plain.
                Assert.Equal("sys", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "plain"));
                // A user row for the same section and key takes precedence over the system row.
                Assert.Equal("user", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "Shadowed"));
                // A row tied to the requested object wins. For an object with no row of its own,
                // the lookup falls back to the user row with an empty object, not to the system
                // value.
                Assert.Equal("object", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "ForObject", "OBJ"));
                Assert.Equal("user", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "ForObject", "OTHER"));
                Assert.Equal(new[] { 1, 2 }, MajorParamAccessor.Get<Dictionary<string, int[]>>(db.Context, MajorSection.GR, "Json")["a"]);
                Assert.Equal("demo-3", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "Script"));
                // A missing key yields default(T): null for string and 0 for int.
                Assert.Null(MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "Nobody"));
                Assert.Equal(0, MajorParamAccessor.Get<int>(db.Context, MajorSection.GR, "Nobody"));
                Assert.Throws<NotSupportedException>(() => MajorParamAccessor.Get<string>(db.Context, MajorSection.PT, "Plain"));

                // The updated row is not seen until the request cache is cleared, so lookups are
                // cached per request.
                db.Run(User("U1", "GR", "", "Shadowed", "changed", "2026-02-01 00:00:00"));
                Assert.Equal("user", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "Shadowed"));
                CacheContainer.ClearRequest();
                Assert.Equal("changed", MajorParamAccessor.Get<string>(db.Context, MajorSection.GR, "Shadowed"));
            }
        }

        [Fact]
        public void ScanParametersFindTheConfigurationByIdOrNumber()
        {
            using (var db = new TestDb("INSERT INTO T_SCANCONFIGURATION VALUES (7, 'SC007', '入库扫描', '2026-01-01 00:00:00');"
                + System("1", "SC", "Mode", "sys") + User("U1", "SC", "SC007", "Mode", "scan") + System("2", "SC", "Title", "/*script*/sc.FName + '@' + sc.FBillNo")))
            {
                db.Context.DBId = Guid.NewGuid().ToString();
                // An SC object can be named by its number or its numeric id. Id 8 matches no
                // configuration, so the lookup falls back to the system value.
                Assert.Equal("scan", MajorParamAccessor.Get<string>(db.Context, MajorSection.SC, "Mode", "SC007"));
                Assert.Equal("scan", MajorParamAccessor.Get<string>(db.Context, MajorSection.SC, "Mode", 7));
                Assert.Equal("sys", MajorParamAccessor.Get<string>(db.Context, MajorSection.SC, "Mode", 8));
                // The string "7" also resolves as the id. The script sees the configuration row as
                // sc, giving FName + '@' + FBillNo.
                Assert.Equal("入库扫描@SC007", MajorParamAccessor.Get<string>(db.Context, MajorSection.SC, "Title", "7"));
            }
        }

        [Fact]
        public void HotspotsRunEnabledComponentsInOrder()
        {
            // Components are stored as assembly-qualified "FullName, AssemblyName" strings.
            var append = typeof(AppendHotspot).FullName + ", " + typeof(AppendHotspot).Assembly.GetName().Name;
            var upper = typeof(UpperHotspot).FullName + ", " + typeof(UpperHotspot).Assembly.GetName().Name;
            using (var db = new TestDb(string.Format(@"INSERT INTO T_FENNORO_NCGD_HOTSPOTSET VALUES ('H1', 'SCAN.AFTER', '{0}', '1', 2), ('H2', 'SCAN.AFTER', '{1}', '1', 1), ('H3', 'SCAN.AFTER', '{1}', '0', 0);
                INSERT INTO T_BD_BRC_ADDIN_HOTSPOTS VALUES (1, 'SCAN.AFTER', '{0}', 0, 1), (2, 'SCAN.AFTER', '{1}', 1, 0);", append, upper)))
            {
                // Three components come back, with the disabled H3 row dropped and upper ahead of
                // the two append entries.
                Assert.Equal(new[] { upper, append, append }, HotspotContainer.GetComponents(db.Context, "SCAN.AFTER"));
                var result = "x";
                // Trace: "x" is upper-cased to "X", then the two append runs make "X+t" and then
                // "X+t+t". The event's Cancel is true afterwards.
                var evt = HotspotContainer.Raise(db.Context, "SCAN.AFTER", new Dictionary<string, object> { { "tag", "t" }, { "stop", true } }, ref result);
                Assert.Equal("X+t+t", result);
                Assert.True(evt.Cancel);

                object other = "same";
                // With no components registered, the result keeps its value and Cancel stays
                // false.
                Assert.False(HotspotContainer.Raise(db.Context, "NOBODY", new Dictionary<string, object>(), ref other).Cancel);
                Assert.Equal("same", other);
            }
        }
    }
}
