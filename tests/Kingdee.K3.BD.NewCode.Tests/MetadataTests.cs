/*
 * Tests of the metadata reader and the KSQL script generators, each run against a fresh SQLite
 * database from TestDb. Reader tests load a demo bill through the platform's metadata and data
 * services, then read header, entry, base-data, enum and computed keys from it. Script tests work
 * in round trips. They generate a script, change or wipe the rows, execute the script, and compare
 * the database with what was there before. Form-extension tests create, import and delete an
 * extension, then check the rows it leaves in the metadata tables.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void ReaderReadsFieldsEntriesBaseDataAndDefines()
        {
            // The demo data holds bill 1001 with two entry rows. The extra statement adds bill
            // 1002 with no entries, which is used at the end to read from an empty bill.
            using (var db = TestDb.Demo("INSERT INTO T_DEMO_BILL (FID, FBILLNO) VALUES (1002, 'DB002');"))
            {
                var form = MetaDataServiceHelper.GetFormMetaData(db.Context, "DEMO_BILL");
                var bill = BusinessDataServiceHelper.LoadSingle(db.Context, 1001, form.BusinessInfo.GetDynamicObjectType());
                var reader = new MetadataReaderAccessor(db.Context, "DEMO_BILL", bill);
                // Indexs maps an entity key to a row index. Giving FEntity the value 1 selects the
                // second entry row, which is the one holding quantity 2.5 and note 二 in the
                // restored data below.
                var second = new MetadataReaderAccessor.Indexs { ["FEntity"] = 1 };
                // A defined key is computed by the delegate, which receives the reader itself.
                // Here FTotal is 2 entry rows × 10 = 20, as asserted below.
                reader.Define("FTotal", (r, entity, key, indexs) => r.GetEntityCount("FEntity") * 10);

                // Plain keys read header fields. Dotted keys such as FMaterialId.FNumber or
                // FType.FName follow a base-data or enum field to a property of the record it
                // refers to.
                Assert.Equal("DB001", reader.GetInheritValue("FBillNo"));
                Assert.Equal(2.5m, reader.GetInheritValue<decimal>("FEntity", "FQty", second));
                Assert.Equal("M002", reader.GetInheritValue("FEntity", "FMaterialId.FNumber", second));
                Assert.Equal("螺丝", reader.GetInheritValue("FEntity", "FMaterialId.FName", new MetadataReaderAccessor.Indexs()));
                Assert.Equal("Pcs", reader.GetInheritValue("FEntity", "FMaterialId.FUnitId", new MetadataReaderAccessor.Indexs()));
                // The $-prefixed key yields the same text that the bill's FREMARK column holds in
                // the insert-script test.
                Assert.Equal("首单", reader.GetInheritValue("$Remark"));
                Assert.Equal("退货", reader.GetInheritValue("FType.FName"));
                Assert.Equal("已审核", reader.GetInheritValue("FDocumentStatus.FName"));
                Assert.Equal("总部", reader.GetInheritValue("FOrgId.FName"));
                Assert.Equal(2, reader.GetEntityCount("FEntity"));
                Assert.Equal(20, reader.GetInheritValue("FTotal"));
                // IsAnyValue is true when the field in the selected row equals one of the listed
                // values.
                Assert.True(reader.IsAnyValue("FEntity", "FNote", second, "二"));
                var empty = BusinessDataServiceHelper.LoadSingle(db.Context, 1002, form.BusinessInfo.GetDynamicObjectType());
                // Reading an entry field from a bill with no entry rows yields null rather than
                // throwing, even when a row index is given.
                Assert.Null(new MetadataReaderAccessor(db.Context, "DEMO_BILL", empty).GetInheritValue("FEntity", "FQty", second));
            }
        }

        [Fact]
        public void TableScriptCreatesTheSameColumns()
        {
            // Both values are captured inside the demo database's scope so they can be compared
            // after that database is disposed.
            string create, columns;
            using (var db = TestDb.Demo())
            {
                var scripts = KSQLScriptAccessor.GenTableScript(db.Context, "T_DEMO_BILL");
                // GenTableScript returns exactly four script kinds, keyed by name.
                Assert.Equal(new[] { "CREATE", "DELETE", "PRIMARY", "UPDATE" }, scripts.Keys.OrderBy(p => p));
                Assert.Contains("EXEC P_ALTERPK 'PK_T_DEMO_BILL', 'T_DEMO_BILL', 'FID'", scripts["PRIMARY"]);
                Assert.Contains("ALTER TABLE T_DEMO_BILL ADD FREMARK NVARCHAR(255) NULL", scripts["UPDATE"]);
                create = scripts["CREATE"];
                columns = Columns(db, "T_DEMO_BILL");
            }
            // The second database has no demo data. The CREATE script is run twice to show that
            // running it again neither fails nor changes the resulting columns.
            using (var db = new TestDb())
            {
                KSql.Execute(db.Context, create);
                KSql.Execute(db.Context, create);
                Assert.Equal(columns, Columns(db, "T_DEMO_BILL"));
            }
        }

        /// <summary>
        /// Builds a comparable signature with one "name type nullable" triple per column,
        /// comma-joined in the order KSQL_USERCOLUMNS returns them.
        /// </summary>
        private static string Columns(TestDb db, string table) => string.Join(",", KSql.ExecuteDynamicObject(db.Context,
            "SELECT COLUMN_NAME, DATA_TYPE, NULLABLE FROM KSQL_USERCOLUMNS WHERE TABLE_NAME = '" + table + "'").Select(p => p["COLUMN_NAME"] + " " + p["DATA_TYPE"] + " " + p["NULLABLE"]));

        [Fact]
        public void FormScriptsRestoreAndDeleteTheDemoBill()
        {
            using (var db = TestDb.Demo())
            {
                // The form-level script covers every table of the form, both the head table and
                // the entry table.
                var tables = KSQLScriptAccessor.GenFormTableScript(db.Context, "DEMO_BILL");
                Assert.Contains("CREATE TABLE T_DEMO_BILLENTRY(", tables["CREATE"]);
                Assert.Contains("CREATE TABLE T_DEMO_BILL(", tables["CREATE"]);

                // The insert script emits date columns as {ts'...'} literals, so it can be
                // replayed as plain KSQL.
                var insert = KSQLScriptAccessor.GenFormInsertScript(db.Context, "DEMO_BILL", new object[] { 1001 });
                Assert.Contains("{ts'2026-03-01 00:00:00'}", insert);
                var delete = KSQLScriptAccessor.GenFormDeleteScript(db.Context, "DEMO_BILL", new object[] { 1001 });

                // Both tables are emptied so that only the generated insert script can bring the
                // rows back.
                KSql.Execute(db.Context, "DELETE FROM T_DEMO_BILLENTRY; DELETE FROM T_DEMO_BILL");
                KSql.Execute(db.Context, insert);
                // The expected text is the bill number, date and remark, then each entry's
                // quantity and note. This shows the script restored the head row and both entry
                // rows.
                Assert.Equal("DB001 2026-03-01 00:00:00 首单|5 一,2.5 二", KSql.ExecuteScalar<string>(db.Context,
                    "SELECT (SELECT FBILLNO || ' ' || FDATE || ' ' || FREMARK FROM T_DEMO_BILL) || '|' || (SELECT GROUP_CONCAT(FQTY || ' ' || FNOTE) FROM T_DEMO_BILLENTRY)"));
                // Bill 1002 gets an entry whose FENTRYID equals the deleted bill's FID (1001). The
                // result "1002|1001 1002" therefore proves the delete script removes entries by
                // their owning bill, not by entry id.
                KSql.Execute(db.Context, "INSERT INTO T_DEMO_BILL (FID, FBILLNO) VALUES (1002, 'DB002'); INSERT INTO T_DEMO_BILLENTRY (FENTRYID, FID) VALUES (1001, 1002)");
                KSql.Execute(db.Context, delete);
                Assert.Equal("1002|1001 1002", KSql.ExecuteScalar<string>(db.Context,
                    "SELECT (SELECT GROUP_CONCAT(FID) FROM T_DEMO_BILL) || '|' || (SELECT GROUP_CONCAT(FENTRYID || ' ' || FID) FROM T_DEMO_BILLENTRY)"));

                // Selects the rows of T_DEMO_UNIT matching the filter and emits one INSERT per row
                // over the listed columns, writing strings as N'' literals.
                var rows = KSQLScriptAccessor.GenInsertScript(db.Context, "T_DEMO_UNIT", "FUNITID, FNUMBER", "FUNITID = 2", "FUNITID");
                Assert.Equal("INSERT INTO T_DEMO_UNIT (FUNITID, FNUMBER) VALUES (2, N'kg');", rows.Trim());
                // The temp-data script writes each column as a placeholder of the form [column] =
                // <column,type>.
                var temp = KSQLScriptAccessor.GenTempDataScript(db.Context, "T_DEMO_UNIT");
                Assert.Contains("[FNUMBER] = <FNUMBER,VARCHAR(50)>", temp["UPDATE"]);
            }
        }

        [Fact]
        public void DeleteAndInsertScriptsCoverEntryLanguageLinkAndSubEntryRows()
        {
            // Builds form DX by hand with a head table, an entry table, a link table keyed by
            // FENTRYID, and a sub-entry under FEntity, each with _L language rows. Bill 1 owns
            // entries 2 and 3 and sub-rows 5 and 6. Bill 2 owns entry 1 and sub-row 7. Link ids
            // deliberately overlap entry ids.
            using (var db = new TestDb(@"CREATE TABLE T_DX (FID INT, FNAME NVARCHAR(50), FIMG BLOB); CREATE TABLE T_DX_L (FPKID VARCHAR(36), FID INT, FLOCALEID INT, FNAME NVARCHAR(50));
CREATE TABLE T_DXENTRY (FENTRYID INT, FID INT); CREATE TABLE T_DXENTRY_L (FPKID VARCHAR(36), FENTRYID INT, FLOCALEID INT, FNOTE NVARCHAR(50));
CREATE TABLE T_DXENTRY_LK (FLINKID INT, FENTRYID INT); CREATE TABLE T_DXSUB (FDETAILID INT, FENTRYID INT); CREATE TABLE T_DXSUB_L (FPKID VARCHAR(36), FDETAILID INT, FLOCALEID INT, FTEXT NVARCHAR(50));
INSERT INTO T_META_OBJECTTYPE (FID, FKERNELXML) VALUES ('DX', '<Form Id=""DX"" Pk=""FID""><Entity Key=""FBillHead"" Type=""Head"" Table=""T_DX"" Pk=""FID""><Field Key=""FName"" Type=""MultiLangText""/></Entity>
  <Entity Key=""FEntity"" Type=""Entry"" Table=""T_DXENTRY"" Pk=""FENTRYID""><Field Key=""FNote"" Type=""MultiLangText""/></Entity><Link Parent=""FEntity"" Table=""T_DXENTRY_LK""/>
  <Entity Key=""FSub"" Type=""SubEntry"" Parent=""FEntity"" Table=""T_DXSUB"" Pk=""FDETAILID""><Field Key=""FText"" Type=""MultiLangText""/></Entity></Form>');
INSERT INTO T_DX VALUES (1, 'a', X'00FF'), (2, 'b', NULL); INSERT INTO T_DX_L VALUES ('1', 1, 2052, 'a'), ('2', 2, 2052, 'b');
INSERT INTO T_DXENTRY VALUES (2, 1), (3, 1), (1, 2); INSERT INTO T_DXENTRY_L VALUES ('1', 2, 2052, 'x'), ('2', 1, 2052, 'y');
INSERT INTO T_DXENTRY_LK VALUES (1, 2), (2, 1); INSERT INTO T_DXSUB VALUES (5, 2), (6, 3), (7, 1); INSERT INTO T_DXSUB_L VALUES ('5', 5, 2052, 'p'), ('6', 6, 2052, 'q'), ('7', 7, 2052, 'r');"))
            {
                // Each call snapshots every table as its sorted ids joined with '|'. The head
                // segment also appends hex(FIMG), so binary content takes part in the comparison.
                Func<string> rows = () => KSql.ExecuteScalar<string>(db.Context, "SELECT " + string.Join(" || '|' || ", new[] { "FID || hex(FIMG) FROM T_DX", "FID FROM T_DX_L",
                    "FENTRYID FROM T_DXENTRY", "FENTRYID FROM T_DXENTRY_L", "FENTRYID FROM T_DXENTRY_LK", "FDETAILID FROM T_DXSUB", "FDETAILID FROM T_DXSUB_L" }
                    .Select(p => "(SELECT GROUP_CONCAT(v) FROM (SELECT " + p.Replace(" FROM", " AS v FROM") + " ORDER BY v))")));
                var all = rows();
                // The insert script must be generated before the delete, while bill 1's rows still
                // exist.
                var insert = KSQLScriptAccessor.GenFormInsertScript(db.Context, "DX", new object[] { 1 });
                KSql.Execute(db.Context, KSQLScriptAccessor.GenFormDeleteScript(db.Context, "DX", new object[] { 1 }));
                // Only bill 2's rows remain: head 2, its language row 2, entry 1 with its language
                // row, link row FENTRYID 1, and sub-entry 7 with its language row.
                Assert.Equal("2|2|1|1|1|7|7", rows());
                KSql.Execute(db.Context, insert);
                // Replaying the insert script restores every table exactly, including the blob and
                // the link and language rows.
                Assert.Equal(all, rows());
            }
        }

        [Fact]
        public void FormExtensionImportsAndDeletes()
        {
            using (var db = TestDb.Demo())
            {
                // Create builds an extension of DEMO_BILL under the id DEMO_BILL_EXT. The checks
                // below read its rows only after Import.
                var ext = KdFormExtensionAccessor.Create(db.Context, "DEMO_BILL", "DEMO_BILL_EXT");
                ext.Name = "演示单据扩展";
                ext.AddFormPlugIn("Demo.FormPlugIn, Demo");
                ext.AddOperationPlugIn("Save", "Demo.SavePlugIn, Demo");
                // Adding a plug-in for an operation the base form lacks throws with the
                // operation's name in the message.
                Assert.Equal("未找到名称为 Nope 的操作！", Assert.ThrowsAny<Exception>(() => ext.AddOperationPlugIn("Nope", "X")).Message);
                ext.Import();

                // Import stores the kernel XML with FBASEOBJECTID set to the base form, and the
                // name under locale 2052.
                var kernel = KSql.ExecuteScalar<string>(db.Context, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID = 'DEMO_BILL_EXT' AND FBASEOBJECTID = 'DEMO_BILL'");
                Assert.Contains("<ClassName>Demo.FormPlugIn, Demo</ClassName>", kernel);
                Assert.Contains("<FormOperation action=\"edit\" oid=\"OP_SAVE\">", kernel);
                Assert.Equal("演示单据扩展", KSql.ExecuteScalar<string>(db.Context, "SELECT FNAME FROM T_META_OBJECTTYPE_L WHERE FID = 'DEMO_BILL_EXT' AND FLOCALEID = 2052"));
                // Metadata loaded for the extension resolves to the base form's tables.
                Assert.Equal("T_DEMO_BILL", MetaDataServiceHelper.GetFormMetaData(db.Context, "DEMO_BILL_EXT").BusinessInfo.Entrys[0].TableName);

                Assert.Equal("未找到标识为NOFORM的表单！", Assert.ThrowsAny<Exception>(() => KdFormExtensionAccessor.Create(db.Context, "NOFORM", "X")).Message);
                // Delete removes both the object row and its language rows, so the summed count is
                // zero.
                KdFormExtensionAccessor.Delete(db.Context, "DEMO_BILL_EXT");
                Assert.Equal(0L, KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_META_OBJECTTYPE WHERE FID = 'DEMO_BILL_EXT'")
                    + KSql.ExecuteScalar<long>(db.Context, "SELECT COUNT(1) FROM T_META_OBJECTTYPE_L WHERE FID = 'DEMO_BILL_EXT'"));
            }
        }
    }
}
