/*
 * Tests of web methods stored in the database as scripts, and of the barcode expression accessor.
 * Method rows are written with their content split across base64 columns. They are then called by
 * number through KDServiceHost on a logged-in session, where an AFTER_INVOKE method of the same
 * number post-processes the INVOKE result. Later calls check that a changed modify date reloads
 * the content, including when the chunk columns are dropped. The parsing tests evaluate
 * expressions against one named barcode variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using Kingdee.K3.BD.NewCode.Extension.Web;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// 方法内容按 base64 拆分到 FCONTENT 与 FC0…FC9。
        /// </summary>
        internal static string Method(string id, string number, string type, string evt, string content, string date)
        {
            // The content is base64-encoded and cut into 11 chunks of 30 characters, the first for
            // FCONTENT and the rest for FC0 to FC9. A 70-character text gives 30, 30 and 10
            // characters, then eight NULLs. Anything beyond 330 characters is not written.
            var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
            var parts = Enumerable.Range(0, 11).Select(i => i * 30 < text.Length ? "'" + text.Substring(i * 30, Math.Min(30, text.Length - i * 30)) + "'" : "NULL");
            return string.Format("DELETE FROM T_RXJD_NCGD_WEBAPISET WHERE FID = '{0}'; INSERT INTO T_RXJD_NCGD_WEBAPISET (FID, FNUMBER, FMETHODTYPE, FEVENTTYPE, FMODIFYDATE, FCONTENT, FC0, FC1, FC2, FC3, FC4, FC5, FC6, FC7, FC8, FC9) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', {5});",
                id, number, type, evt, date, string.Join(", ", parts));
        }

        [Fact]
        public void PythonAndKSqlMethodsThroughTheStart()
        {
            // P1 and P3 share the number "hello": P1 answers the call, and P3 then receives its
            // result as rep.data.
            using (var db = TestDb.Demo(Method("P1", "hello", "PYTHON", "INVOKE", "app.returns({'name': req.name, 'lot': http.query['lot'], 'user': context.UserName})", "2026-01-01")
                + Method("P2", "oops", "PYTHON", "INVOKE", "app.throw('库存不足')", "2026-01-01")
                + Method("P3", "hello", "PYTHON", "AFTER_INVOKE", "app.returns(rep.data.name + '!')", "2026-01-01")
                + Method("K1", "items", "KSQL", "INVOKE", "CREATE TABLE #t (FNAME NVARCHAR(50), FQTY DECIMAL(23,10)); INSERT INTO #t SELECT name, qty FROM #req.items WHERE qty >= @req.min; SELECT FNAME, FQTY, '#t;@req.min' AS FQ FROM #t ORDER BY FNAME", "2026-01-01")
                + Method("P4", "echo", "PYTHON", "INVOKE", "app.returns(req)", "2026-01-01") + Method("K2", "echo", "KSQL", "AFTER_INVOKE", "SELECT @rep.data.name AS FNAME", "2026-01-01")))
            {
                var session = new KDServiceContext();
                KDServiceHost.Invoke(session, "NewCode", "login", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"password\":\"123456\",\"loginType\":2}");
                // http.query in scripts reads from HttpContext.Current. It is reset in finally so
                // no other test sees this request.
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/NewCode/hello", "lot=L9"), new HttpResponse(TextWriter.Null));
                try
                {
                    // P1 returns the request name, and P3 appends "!", giving 扫码!.
                    Assert.Equal("扫码!", KDServiceHost.Invoke(session, "NewCode", "hello", "{\"name\":\"扫码\"}").Data);
                    // app.throw ends the call with the given text as the result's Message.
                    Assert.Equal("库存不足", KDServiceHost.Invoke(session, "NewCode", "oops", "").Message);
                    // With the AFTER_INVOKE method gone, the raw P1 dictionary shows the name from
                    // the body, lot from the query string and user from the session.
                    db.Run("DELETE FROM T_RXJD_NCGD_WEBAPISET WHERE FID = 'P3'");
                    Assert.Equal("{\"name\":\"x\",\"lot\":\"L9\",\"user\":\"demo\"}", Core.Internal.JsonConvert.Serialize(KDServiceHost.Invoke(session, "NewCode", "hello", "{\"name\":\"x\"}").Data));
                    // Rewriting P1 with a later modify date makes the next call run the new
                    // content.
                    db.Run(Method("P1", "hello", "PYTHON", "INVOKE", "app.returns('v2')", "2026-01-02"));
                    Assert.Equal("v2", KDServiceHost.Invoke(session, "NewCode", "hello", "{}").Data);

                    // #req.items becomes a table built from the JSON array, and @req.min a
                    // parameter. Only rows with qty ≥ 2 pass (b 3 and a 2.5), ordered a then b.
                    // The item with numeric name 7 and qty 1 is filtered out.
                    var rows = (DynamicObjectCollection)KDServiceHost.Invoke(session, "NewCode", "items", "{\"min\":2,\"items\":[{\"name\":7,\"qty\":1},{\"name\":\"b\",\"qty\":3},{\"name\":\"a\",\"qty\":2.5},{\"name\":\"c\",\"qty\":1}]}").Data;
                    Assert.Equal(new object[] { "a", 2.5m, "b", 3m }, rows.SelectMany(p => new[] { p["FNAME"], Convert.ToDecimal(p["FQTY"]) }));
                    // Text inside a string literal is left as written, not treated as a table or
                    // parameter reference.
                    Assert.Equal("#t;@req.min", rows[0]["FQ"]);
                    // No TMP-prefixed tables remain in the database after the KSQL method
                    // finishes.
                    Assert.Equal(0L, KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM sqlite_master WHERE name LIKE 'TMP%'"));
                    // P4 echoes the request, and K2 then selects @rep.data.name from that echoed
                    // result.
                    Assert.Equal("x", ((DynamicObjectCollection)KDServiceHost.Invoke(session, "NewCode", "echo", "{\"name\":\"x\"}").Data)[0]["FNAME"]);

                    // Drops all ten chunk columns and stores the whole content in FCONTENT, with a
                    // newer date so the method is reloaded.
                    db.Run(string.Concat(Enumerable.Range(0, 10).Select(i => "ALTER TABLE T_RXJD_NCGD_WEBAPISET DROP COLUMN FC" + i + ";"))
                        + "UPDATE T_RXJD_NCGD_WEBAPISET SET FCONTENT = '" + Convert.ToBase64String(Encoding.UTF8.GetBytes("app.returns('v3')")) + "', FMODIFYDATE = '2026-01-03' WHERE FID = 'P1'");
                    Assert.Equal("v3", KDServiceHost.Invoke(session, "NewCode", "hello", "{}").Data);
                }
                finally
                {
                    HttpContext.Current = null;
                }
            }
        }

        [Fact]
        public void ParsingScriptAccessorTakesABarcodeApart()
        {
            // The variable name BC is bound to the barcode. SPLIT with index 0 takes the first '|'
            // part.
            Assert.Equal("MAT01", ParsingScriptAccessor.Execute("BC", "MAT01|LOT9|12.50", "SPLIT(BC, '|', 0)"));
            // Trace: index -1 takes the last part, 12.50 × 2 = 25.00. BC[6:10] gives characters 6
            // to 9, LOT9. len is 16. LEFT 3 is MAT. RIGHT(…, 2) is "50" and MID(BC, 2, 2) is "AT",
            // so MID counts from 1.
            var result = ParsingScriptAccessor.Execute("BC", "MAT01|LOT9|12.50", new Dictionary<string, string>
            {
                { "qty", "TODECIMAL(SPLIT(BC, '|', -1)) * 2" },
                { "lot", "BC[6:10]" },
                { "len", "len(BC)" },
                { "kind", "IIF(LEFT(BC, 3) == 'MAT', 'material', 'other')" },
                { "tail", "RIGHT(str(BC), 2) + MID(BC, 2, 2)" },
            });
            Assert.Equal("25.00", result["qty"]);
            Assert.Equal("LOT9", result["lot"]);
            Assert.Equal("16", result["len"]);
            Assert.Equal("material", result["kind"]);
            Assert.Equal("50AT", result["tail"]);
        }
    }
}
