/*
 * Drives MetadataStoreAccessor against the demo SQLite database from TestDb.Demo. The attributed
 * classes below describe a bill (DEMO_BILL) and an inbound document (DEMO_IN). The tests cover
 * creating, auditing and updating a bill from an object, and the errors for unknown numbers and
 * empty must-input fields. They also cover look-ups by number and id, the document status after
 * each static operation, and pushing one document into another through the default rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Extension.Accessors;
using Xunit;
using Assert = Xunit.Assert;

namespace Kingdee.K3.BD.NewCode.Tests
{
    /// <summary>
    /// The second argument ends up as the bill type: the saved bill's BillTypeID_Id is expected to
    /// be BT01.
    /// </summary>
    [Metadata("DEMO_BILL", "BT01")]
    public class DemoBill
    {
        [MetadataProperty("FBillNo", Restrict = true)] public string BillNo { get; set; }
        [MetadataProperty("FOrgId", OpValues.Number)] public string Org { get; set; }
        [MetadataProperty("FRemark")] public string Remark { get; set; }
        /// <summary>
        /// Bill() never sets Date, so the saved date is expected to be DateTime.Today from this
        /// default.
        /// </summary>
        [MetadataProperty("FDate", Default = "@date")] public DateTime? Date { get; set; }
        [MetadataProperty("FMainMaterialId", OpValues.Number)] public string MainMaterial { get; set; }
        /// <summary>
        /// OpValues.Id passes the value as the id itself: Unit = 2 gives UnitId_Id 2 with no number
        /// look-up.
        /// </summary>
        [MetadataProperty("FUnitId", OpValues.Id)] public int Unit { get; set; }
        /// <summary>
        /// With IsRemoveNotExist, a saved row that the object no longer lists is dropped: the
        /// second save below leaves no M001 row.
        /// </summary>
        [MetadataEntity("FEntity", IsRemoveNotExist = true)] public List<DemoRow> Rows { get; set; }
    }

    public class DemoRow
    {
        /// <summary>
        /// Rows are matched to saved rows by material, so the M002 row keeps its Id across the
        /// second save.
        /// </summary>
        [MetadataProperty("FMaterialId", OpValues.Number, Restrict = true)] public string Material { get; set; }
        [MetadataProperty("FQty")] public decimal Qty { get; set; }
        /// <summary>
        /// An empty Note makes Automation itself throw the must-input error, before any save.
        /// </summary>
        [MetadataProperty("FNote", OpActions.MustInput)] public string Note { get; set; }
    }

    /// <summary>
    /// This class sets no bill type and has no bill-number property. The test saves it both with
    /// and without an FBillNo field in the form's metadata.
    /// </summary>
    [Metadata("DEMO_IN")]
    public class DemoIn
    {
        [MetadataProperty("FRemark")] public string Remark { get; set; }
        [MetadataEntity("FInEntity")] public List<DemoInRow> Rows { get; set; }
    }

    public class DemoInRow
    {
        [MetadataProperty("FMaterialId", OpValues.Number)] public string Material { get; set; }
        [MetadataProperty("FQty")] public decimal Qty { get; set; }
    }

    public class BillTests
    {
        private static DemoBill Bill(string mainMaterial = "M002", params DemoRow[] rows) => new DemoBill
        {
            BillNo = "NEW01", Org = "100", Remark = "备注", MainMaterial = mainMaterial, Unit = 2, Rows = rows.ToList(),
        };

        private static DynamicObject Load(TestDb db, string no) => MetadataStoreAccessor.GetDynamicValueByCode(db.Context, "DEMO_BILL", no);

        [Fact]
        public void AutomationCreatesAuditsAndUpdatesABill()
        {
            using (var db = TestDb.Demo())
            {
                // The session org is 101, but the bill's Org is number 100. M001 is expected to
                // resolve to 11, its id in org 100, not 13, its id in org 101.
                db.Context.CurrentOrganizationInfo = new OrganizationInfo { ID = 101, Name = "工厂" };
                var accessor = MetadataStoreAccessor.Automation(db.Context, Bill("M001", new DemoRow { Material = "M001", Qty = 3, Note = "a" }, new DemoRow { Material = "M002", Qty = 4, Note = "b" }));
                Assert.True(accessor.SaveSubmitAudit().IsSuccess);

                var bill = Load(db, "NEW01");
                var rows = (DynamicObjectCollection)bill["FEntity"];
                // Ints are widened to long because a boxed int and a boxed long never compare
                // equal. C is the status after audit.
                Assert.Equal(new object[] { "C", "备注", DateTime.Today, 100L, "BT01", 11L, 2L }, new[] { bill["DocumentStatus"], bill["Remark"], bill["Date"], bill["OrgId_Id"], bill["BillTypeID_Id"], bill["MainMaterialId_Id"], bill["UnitId_Id"] }.Select(p => p is int ? (long)(int)p : p));
                Assert.Equal(new object[] { "M001", 3m, "M002", 4m }, rows.SelectMany(p => new[] { ((DynamicObject)p["MaterialId"])["Number"], p["Qty"] }));
                // This is the Id of the M002 row, compared after the second save.
                var kept = rows[1]["Id"];

                accessor = MetadataStoreAccessor.Automation(db.Context, Bill("M001", new DemoRow { Material = "M002", Qty = 9, Note = "c" }));
                Assert.True(accessor.Save().IsSuccess);
                rows = (DynamicObjectCollection)Load(db, "NEW01")["FEntity"];
                // Only the M002 row is left, with its old Id, the new quantity 9 and the new note
                // c.
                Assert.Equal(new object[] { kept, 9m, "c" }, new[] { Assert.Single(rows)["Id"], rows[0]["Qty"], rows[0]["Note"] });

                var inbound = MetadataStoreAccessor.Automation(db.Context, new DemoIn { Remark = "无编号", Rows = new List<DemoInRow> { new DemoInRow { Material = "M001", Qty = 1 }, new DemoInRow { Material = "M002", Qty = 2 } } });
                Assert.True(inbound.Save().IsSuccess);
                // The expected ids are 11 for M001 and 12 for M002. The CAST prints the decimal
                // quantities as 1 and 2, and GROUP_CONCAT joins the rows with commas.
                Assert.Equal("无编号|11 1,12 2", KSql.ExecuteScalar<string>(db.Context,
                    "SELECT h.FREMARK || '|' || GROUP_CONCAT(e.FMATERIALID || ' ' || CAST(e.FQTY AS INT)) FROM T_DEMO_IN h JOIN T_DEMO_INENTRY e ON e.FID = h.FID GROUP BY h.FID"));
                // This strips the BillNo attribute from DEMO_IN's stored kernel XML and changes
                // its modify date. The save that follows must still succeed on a form with no
                // bill-number field.
                db.Run("UPDATE T_META_OBJECTTYPE SET FKERNELXML = REPLACE(FKERNELXML, 'BillNo=\"FBillNo\" ', ''), FMODIFYDATE = '2026-01-02' WHERE FID = 'DEMO_IN'");
                Assert.True(MetadataStoreAccessor.Automation(db.Context, new DemoIn { Remark = "无编号字段" }).Save().IsSuccess);
                // The remark is read from the header with the highest FID.
                Assert.Equal("无编号字段", KSql.ExecuteScalar<string>(db.Context, "SELECT FREMARK FROM T_DEMO_IN ORDER BY FID DESC"));
            }
        }

        [Fact]
        public void AutomationRefusesUnknownNumbersAndEmptyMustInput()
        {
            using (var db = TestDb.Demo())
            {
                db.Context.CurrentOrganizationInfo = new OrganizationInfo { ID = 100, Name = "总部" };
                // Bill("NOPE") has no rows, and the unknown main material is reported as 行 0 with
                // the field caption.
                Assert.Equal("行 0, 编码为 NOPE 的 [主物料] 不存在！", Assert.ThrowsAny<Exception>(() => MetadataStoreAccessor.Automation(db.Context, Bill("NOPE"))).Message);
                Assert.EndsWith("[说明]是必填项！", Assert.ThrowsAny<Exception>(() => MetadataStoreAccessor.Automation(db.Context, Bill("M001", new DemoRow { Material = "M001", Qty = 1 }))).Message);

                var accessor = new MetadataStoreAccessor(db.Context);
                // No bill number is set, so the Save that follows fails validation.
                accessor.Creator(100, "DEMO_BILL", "");
                var result = accessor.Save();
                Assert.False(result.IsSuccess);
                // The validation message is read from the fail result after this merge, and
                // exactly one message is expected.
                result.MergeValidateErrors();
                Assert.Equal("字段“单据编号”是必填项！", result.OperateResult.GetFailResult().Single().Message);
            }
        }

        [Fact]
        public void LookUpsByCodeAndId()
        {
            using (var db = TestDb.Demo())
            {
                // M001 exists in both orgs with different ids, so the org argument picks 11 or 13.
                Assert.Equal(11, Convert.ToInt32(MetadataStoreAccessor.GetIdByCode(db.Context, "DEMO_MATERIAL", "M001", 100)));
                Assert.Equal(13, Convert.ToInt32(MetadataStoreAccessor.GetIdByCode(db.Context, "DEMO_MATERIAL", "M001", 101)));
                Assert.Equal("M002", MetadataStoreAccessor.GetCodeById(db.Context, "DEMO_MATERIAL", 12));
                Assert.Equal("钢板", MetadataStoreAccessor.GetDynamicValueByCode(db.Context, "DEMO_MATERIAL", "M002")["Name"].ToString());
                Assert.Equal("千克", ((DynamicObject)MetadataStoreAccessor.GetDynamicValueById(db.Context, "DEMO_MATERIAL", 12)["UnitId"])["Name"].ToString());
                // An unknown number gives null rather than an exception.
                Assert.Null(MetadataStoreAccessor.GetIdByCode(db.Context, "DEMO_MATERIAL", "M404"));
            }
        }

        [Fact]
        public void StaticOperationsMoveTheStatus()
        {
            using (var db = TestDb.Demo())
            {
                var info = MetaDataServiceHelper.GetFormMetaData(db.Context, "DEMO_BILL").BusinessInfo;
                // Only BillNo is set here; the later calls read data["Id"] after the saves.
                var data = new DynamicObject(info.GetDynamicObjectType()) { ["BillNo"] = "S01" };
                Func<string> status = () => KSql.ExecuteScalar<string>(db.Context, "SELECT FDOCUMENTSTATUS FROM T_DEMO_BILL WHERE FBILLNO = 'S01'");

                // The status path runs as follows. Draft gives Z, and Audit is refused from Z.
                // Save gives A, and Submit then Audit gives C. Delete is refused while the status
                // is C. UnAudit gives D, and Delete then removes the row, so the final scalar is
                // null.
                Assert.True(MetadataStoreAccessor.Draft(db.Context, "DEMO_BILL", data).IsSuccess);
                Assert.Equal("Z", status());
                Assert.False(MetadataStoreAccessor.Audit(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.True(MetadataStoreAccessor.Save(db.Context, "DEMO_BILL", data).IsSuccess);
                Assert.Equal("A", status());
                Assert.True(MetadataStoreAccessor.Submit(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.True(MetadataStoreAccessor.Audit(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.Equal("C", status());
                Assert.False(MetadataStoreAccessor.Delete(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.True(MetadataStoreAccessor.UnAudit(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.Equal("D", status());
                Assert.True(MetadataStoreAccessor.Delete(db.Context, "DEMO_BILL", data["Id"]).IsSuccess);
                Assert.Null(status());
            }
        }

        [Fact]
        public void PushFillsTheTargetThroughTheDefaultRule()
        {
            using (var db = TestDb.Demo())
            {
                db.Context.CurrentOrganizationInfo = new OrganizationInfo { ID = 100, Name = "总部" };
                var accessor = new MetadataStoreAccessor(db.Context);
                // The session org is 100, yet the target is expected in org 101, the first
                // argument. Its other expected values are number DB001, remark 首单, material 12 and
                // quantity 2.5.
                accessor.Push(101, "DEMO_BILL", "DEMO_IN", new List<Tuple<string, string>> { Tuple.Create("1001", "2002") }, "FEntity", "BT01");
                Assert.True(accessor.Save().IsSuccess);
                Assert.Equal("DB001|首单|101|12|2.5", KSql.ExecuteScalar<string>(db.Context,
                    "SELECT h.FBILLNO || '|' || h.FREMARK || '|' || h.FORGID || '|' || e.FMATERIALID || '|' || e.FQTY FROM T_DEMO_IN h JOIN T_DEMO_INENTRY e ON e.FID = h.FID"));

                var args = new PushArgs(null, new[] { new ListSelectedRow("1", "", 0, "DEMO_IN") });
                // No default rule leads from DEMO_IN to DEMO_BILL, so this push throws.
                Assert.Equal("未找到默认选单流程！", Assert.ThrowsAny<Exception>(() => MetadataStoreAccessor.Push(db.Context, "DEMO_IN", "DEMO_BILL", args, OperateOption.Create())).Message);
            }
        }
    }
}
