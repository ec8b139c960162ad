/*
 * Exercises KSql and its list and DynamicObject extensions on TestDb databases built from one
 * CREATE TABLE statement. The tests cover writing with typed parameters and reading rows back, TOP
 * on SQLite, and table existence and temporary tables. They also cover the Track listener for
 * calls and errors, the DbType chosen by Add<T>, and kv and Clone on a head with entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    public class KSqlTests
    {
        [Fact]
        public void RowsWrittenComeBackWithParametersAndTop()
        {
            using (var db = new TestDb("CREATE TABLE T_A (FID INT, FNAME NVARCHAR(50), FDATE DATETIME)"))
            {
                var parms = new List<SqlParam>();
                parms.Add<int>("@id", 1);
                parms.Add<string>("@name", "one");
                parms.Add<DateTime>("@date", new DateTime(2024, 5, 6));
                // Execute returns the affected row count, 1 here. The second insert leaves FDATE
                // null.
                Assert.Equal(1, KSql.Execute(db.Context, "INSERT INTO T_A (FID, FNAME, FDATE) VALUES (@id, @name, @date)", parms));
                KSql.Execute(db.Context, "INSERT INTO T_A (FID, FNAME) VALUES (2, 'two')");

                var rows = KSql.ExecuteDynamicObject(db.Context, "SELECT * FROM T_A WHERE FNAME = @name", new List<SqlParam> { new SqlParam("@name", KDDbType.String, "one") });
                Assert.Single(rows);
                // A lower-case name still finds the FID column.
                Assert.Equal(1, rows[0].Get<int>("fid"));
                Assert.Equal(new DateTime(2024, 5, 6), rows[0].Get<DateTime>("FDATE"));

                // SQLite itself has no TOP, yet this query is expected to return the row with the
                // highest FID, two.
                var top = KSql.ExecuteDynamicObject(db.Context, "SELECT TOP 1 FNAME FROM T_A ORDER BY FID DESC");
                Assert.Equal("two", Assert.Single(top).Get<string>("FNAME"));
                Assert.Equal(2L, KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_A"));
            }
        }

        [Fact]
        public void TableExistenceAndTemporaryTables()
        {
            using (var db = new TestDb("CREATE TABLE T_B (FID INT)"))
            {
                // IsExistsTableCache is checked for an existing table and for a missing one.
                Assert.True(KSql.IsExistsTableCache(db.Context, "T_B"));
                Assert.False(KSql.IsExistsTableCache(db.Context, "T_NONE"));

                // A generated name is taken through create, exists, drop and no longer exists.
                var name = KSql.CreateTemporaryTableName(db.Context);
                KSql.Execute(db.Context, "CREATE TABLE " + name + " (FID INT)");
                Assert.True(KSql.IsExistTable(db.Context, name));
                KSql.DropTable(db.Context, name);
                Assert.False(KSql.IsExistTable(db.Context, name));
            }
        }

        [Fact]
        public void TrackListenerGetsCallsAndErrors()
        {
            using (var db = new TestDb("CREATE TABLE T_C (FID INT)"))
            {
                var tracks = new List<KSql.Track>();
                // Disposing the subscription stops delivery, so the DELETE after the block is not
                // recorded and only two tracks remain.
                using (Track<KSql.Track>.Listeners.Subscribe(tracks.Add))
                {
                    KSql.Execute(db.Context, "INSERT INTO T_C VALUES (@id)", new List<SqlParam> { new SqlParam("@id", KDDbType.Int32, 7) });
                    // A failing call throws something more specific than Exception and is still
                    // tracked, with the table name in its error.
                    Assert.NotEqual(typeof(Exception), Assert.ThrowsAny<Exception>(() => KSql.Execute(db.Context, "SELECT * FROM T_MISSING")).GetType());
                }
                KSql.Execute(db.Context, "DELETE FROM T_C");

                Assert.Equal(2, tracks.Count);
                Assert.Equal("Execute", tracks[0][KSql.Track.METHOD]);
                Assert.Equal("INSERT INTO T_C VALUES (@id)", tracks[0][KSql.Track.COMMAND]);
                // Parameters are recorded as name=value, and USER_NAME comes from the TestDb
                // context, demo.
                Assert.Equal("@id=7", tracks[0][KSql.Track.PARAMS]);
                Assert.Equal("demo", tracks[0][KSql.Track.USER_NAME]);
                // A successful call records a null error message.
                Assert.Null(tracks[0][KSql.Track.ERROR_MESSAGE]);
                Assert.Contains("T_MISSING", tracks[1][KSql.Track.ERROR_MESSAGE]);
            }
        }

        [Fact]
        public void AddGivesTheDbTypeOfT()
        {
            var parms = new List<SqlParam>();
            // The value and the type both follow T. "12" becomes 12L typed Int64, 1.5 is typed
            // Decimal, and a null string is stored as DBNull.Value.
            parms.Add<long>("@a", "12");
            parms.Add<decimal>("@b", 1.5);
            parms.Add<string>("@c", null);
            Assert.Equal(KDDbType.Int64, parms[0].DbType);
            Assert.Equal(12L, parms[0].Value);
            Assert.Equal(KDDbType.Decimal, parms[1].DbType);
            Assert.Equal(DBNull.Value, parms[2].Value);
            // The DbType overload maps System.Data.DbType.Int16 to KDDbType.Int16.
            parms.Add("@d", 1, DbType.Int16);
            Assert.Equal(KDDbType.Int16, parms[3].DbType);
        }

        [Fact]
        public void KvAndCloneCopyHeadWithEntries()
        {
            var entryType = new DynamicObjectType("Entry");
            entryType.RegisterSimpleProperty("Qty", typeof(decimal));
            var headType = new DynamicObjectType("Head");
            headType.RegisterSimpleProperty("BillNo", typeof(string));
            // The DynamicObject constructor creates the collection property empty, so
            // head["Entry"] can be cast and filled at once.
            headType.RegisterCollectionProperty("Entry", entryType);
            var head = new DynamicObject(headType) { ["BillNo"] = "B001" };
            var entries = (DynamicObjectCollection)head["Entry"];
            entries.Add(new DynamicObject(entryType) { ["Qty"] = 2m });
            entries.Add(new DynamicObject(entryType) { ["Qty"] = 3m });

            // kv turns the head into a dictionary and the entry collection into a list of
            // dictionaries.
            var map = head.kv();
            Assert.Equal("B001", map["BillNo"]);
            var rows = (List<Dictionary<string, object>>)map["Entry"];
            Assert.Equal(new object[] { 2m, 3m }, rows.Select(p => p["Qty"]));

            // Clone copies the entries deeply. Setting the original's first Qty to 9 afterwards
            // leaves the copy at 2, and the copied rows are different objects.
            var copy = head.Clone();
            entries[0]["Qty"] = 9m;
            var copied = (DynamicObjectCollection)copy["Entry"];
            Assert.Equal("B001", copy["BillNo"]);
            Assert.Equal(new object[] { 2m, 3m }, copied.Select(p => p["Qty"]));
            Assert.NotSame(entries[0], copied[0]);
        }
    }
}
