/*
 * Gives each test its own SQLite file, built from host.sql, every script in the sql folder and the
 * test's own SQL, and clears the request cache around it. DBUtils.DataSource is one static setting
 * that each TestDb overwrites, which is why parallel test runs are switched off. Demo adds the
 * example host data first.
 */
using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.K3.BD.NewCode.Tests
{
    /// <summary>
    /// 每个测试一个新的 SQLite 库：宿主表与产品表，外加测试自己的脚本。
    /// </summary>
    public sealed class TestDb : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "newcode-" + Guid.NewGuid().ToString("N") + ".db");

        public Context Context { get; }

        public TestDb(string sql = null)
        {
            DBUtils.DataSource = Path;
            CacheContainer.ClearRequest();
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            Run(File.ReadAllText(System.IO.Path.Combine(dir, "host.sql")));
            foreach (var file in Directory.GetFiles(System.IO.Path.Combine(dir, "sql"), "*.sql")) Run(File.ReadAllText(file));
            if (sql != null) Run(sql);
            Context = new Context { DBId = "DC1", UserId = 100001, UserName = "demo", SessionId = "S1", DataCenterName = "Demo" };
        }

        /// <summary>
        /// 带示例宿主演示数据的库。
        /// </summary>
        public static TestDb Demo(string sql = "") => new TestDb(File.ReadAllText("../../../../../examples/KDHost/demo.sql") + sql);

        public void Run(string sql)
        {
            // Scripts run through a bare Context, separate from the demo user context that tests
            // use.
            DBUtils.Execute(new Context(), sql);
        }

        public void Dispose()
        {
            CacheContainer.ClearRequest();
            DBUtils.DataSource = null;
            // A database file that cannot be deleted is left behind rather than failing the test.
            try { File.Delete(Path); } catch (IOException) { }
        }
    }
}
