/*
 * Tests of the web layer, mostly through KDServiceHost with one session per test. They cover the
 * built-in login and organization actions, database-defined methods reached by alias with wildcard
 * hooks, and rollback when an action throws. RecordHook records each call into a shared static
 * list, so the hook test clears the list right before the call it checks. The rollback test builds
 * its own HttpService with a transaction scope dependency instead of using the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Extension.Web;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    /// <summary>
    /// Inserts a row and then throws, so the test can check that the insert was rolled back.
    /// </summary>
    [HttpAction("fail")]
    [HttpAccess(HttpRoles.PUBLIC)]
    public class FailAction
    {
        public ReturnResult Invoke()
        {
            KSql.Execute(new Context(), "INSERT INTO T_T (FID) VALUES (1)");
            throw new InvalidOperationException("boom");
        }
    }

    /// <summary>
    /// 方法与钩子：记下调用顺序，返回自己的名称。
    /// </summary>
    public class RecordHook
    {
        /// <summary>
        /// Static and shared by every RecordHook instance. It collects entries across calls until
        /// it is cleared.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        private readonly HttpMethod Method;
        private readonly ReturnResult Result;

        /// <summary>
        /// The result passed in is the previous step's result, and is null for the before hooks and
        /// the main method, as the recorded order shows.
        /// </summary>
        public RecordHook(HttpMethod method, ReturnResult result) { Method = method; Result = result; }

        public ReturnResult Invoke()
        {
            Calls.Add(Method.Event + " " + Method.Name + (Result == null ? "" : " <- " + Result.Data));
            return ReturnResult.Return(Method.Name);
        }
    }

    public class WebTests
    {
        [Fact]
        public void AuthorizeActionsThroughTheStart()
        {
            using (var db = TestDb.Demo())
            {
                var session = new KDServiceContext();
                Func<string, string, ReturnResult> call = (action, json) => KDServiceHost.Invoke(session, "NewCode", action, json);

                // getDataCenters works without logging in. Each item's Id is read by reflection.
                Assert.Equal("DC1", ((IEnumerable<object>)call("getDataCenters", "").Data).Select(p => p.GetType().GetProperty("Id").GetValue(p)).Single());
                Assert.Equal("用户名或密码错误！", call("login", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"password\":\"x\"}").Message);
                // The right password without loginType 2 still fails, with a license message.
                Assert.Contains("license", call("login", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"password\":\"123456\"}").Message);
                Assert.True(call("login", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"password\":\"123456\",\"loginType\":2}").Result);
                Assert.Equal(2, ((IEnumerable<object>)call("getUserOrganizations", "").Data).Count());
                // The demo user gets FORBIDDEN for another organization, while the administrator
                // gets a not-found message for the same id.
                Assert.Equal(ReturnResult.FORBIDDEN, call("setUserOrganization", "{\"OrgId\":999}").Code);
                Assert.True(call("logout", "").Result);
                // After logout, calls that need a session fail on the same session object.
                Assert.False(call("getUserOrganizations", "").Result);

                Assert.True(call("login", "{\"accountId\":\"DC1\",\"username\":\"Administrator\",\"password\":\"888888\",\"loginType\":2}").Result);
                Assert.Equal("组织ID【999】不存在", call("setUserOrganization", "{\"OrgId\":999}").Message);
                // App-secret login replaces the session user with the one named in the request.
                Assert.True(call("loginByAppSecret", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"appId\":\"demo-app\",\"appSecret\":\"demo-secret\"}").Result);
                Assert.Equal("demo", session.Session.AppContext.UserName);

                // Log rows are written in the background, so this polls up to 50 × 100 ms until
                // both setUserOrganization entries appear.
                for (int i = 0; i < 50 && KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_UN_BARCODELOG WHERE FMETHOD = 'setUserOrganization'") < 2; i++) Thread.Sleep(100);
                Assert.Equal(2L, KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_UN_BARCODELOG WHERE FMETHOD = 'setUserOrganization'"));
            }
        }

        [Fact]
        public void MethodsFromTheDatabaseWithAliasesAndHooksInOrder()
        {
            var component = typeof(RecordHook).FullName + ", " + typeof(RecordHook).Assembly.GetName().Name;
            // Builds rows M0 to M5, taking the number and event type from each string, all using
            // RecordHook.
            var rows = string.Join(",", new[] { "INVOKE ORDER.list", "BEFORE_INVOKE *", "BEFORE_INVOKE ORDER.*", "AFTER_INVOKE ORDER.*", "AFTER_INVOKE *", "AFTER_INVOKE OTHER.*" }
                .Select((p, i) => string.Format("('M{0}', '{1}', 'COMPONENT', '{2}', '{3}', '2026-01-01 10:00:00')", i, p.Split(' ')[1], p.Split(' ')[0], component)));
            using (TestDb.Demo("INSERT INTO T_RXJD_NCGD_WEBAPISET (FID, FNUMBER, FMETHODTYPE, FEVENTTYPE, FCOMPONENT, FMODIFYDATE) VALUES " + rows + ";"
                + "INSERT INTO T_FENNORO_NCGD_WEBAPIALIAS (FID, FNAME, FALIAS) VALUES ('A1', 'ORDER.list', 'orders');"))
            {
                var session = new KDServiceContext();
                KDServiceHost.Invoke(session, "NewCode", "login", "{\"accountId\":\"DC1\",\"username\":\"demo\",\"password\":\"123456\",\"loginType\":2}");
                // A session that is not logged in gets NOTFOUND for the alias.
                Assert.Equal(ReturnResult.NOTFOUND, KDServiceHost.Invoke(new KDServiceContext(), "NewCode", "orders", "").Code);
                RecordHook.Calls.Clear();

                // The alias "orders" resolves to ORDER.list, and the hooks "*" and "ORDER.*" match
                // while "OTHER.*" does not. Before hooks run from broad to narrow and after hooks
                // from narrow to broad, each after hook taking the previous result, so the final
                // Data is "*".
                var result = KDServiceHost.Invoke(session, "NewCode", "orders", "");

                Assert.Equal("*", result.Data);
                Assert.Equal(new[] { "BEFORE_INVOKE *", "BEFORE_INVOKE ORDER.*", "INVOKE ORDER.list", "AFTER_INVOKE ORDER.* <- ORDER.list", "AFTER_INVOKE * <- ORDER.*" }, RecordHook.Calls);
            }
        }

        [Fact]
        public void ExceptionsRollBack()
        {
            using (var db = new TestDb("CREATE TABLE T_T (FID INT)"))
            {
                var service = new HttpService("Test");
                // Registers KDTransactionScope as the transient transaction scope, so the action's
                // database work can be rolled back.
                service.Dependencies.Add(DependencyDescriptor.Transient<ITransactionScope, KDTransactionScope>());
                service.Actions.Register(new Component(typeof(FailAction).FullName + ", " + typeof(FailAction).Assembly.GetName().Name));
                service.Start();
                // The exception comes back as a failed result instead of propagating, and the
                // inserted row is gone.
                Assert.False(service.Invoke(null, "fail", "").Result);
                Assert.Equal(0L, KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_T"));
            }
        }
    }
}
