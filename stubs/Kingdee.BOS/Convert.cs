// Stand-in for the Kingdee K3 Cloud host: convert rules (T_META_CONVERTRULE) and push, which copies the fields of the
// same key from the selected source rows into one new target bill.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.List
{
    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            FormId = formId;
        }

        public string PrimaryKeyValue { get; private set; }
        public string EntryPrimaryKeyValue { get; private set; }
        public string FormId { get; private set; }
        public string EntryEntityKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public class ConvertRuleElement
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string SourceFormId { get; set; }
        public string TargetFormId { get; set; }
        public bool IsDefault { get; set; }
        public bool Invisible { get; set; }
    }

    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity)
        {
            DataEntity = dataEntity;
        }

        public DynamicObject DataEntity { get; private set; }
    }

    public class ConvertOperationResult : OperationResult
    {
        public List<ExtendedDataEntity> TargetDataEntities { get; } = new List<ExtendedDataEntity>();
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    public class PushArgs
    {
        public PushArgs(ConvertRuleElement rule, ListSelectedRow[] selectedRows)
        {
            ConvertRule = rule;
            SelectedRows = selectedRows;
        }

        public ConvertRuleElement ConvertRule { get; set; }
        public ListSelectedRow[] SelectedRows { get; private set; }
        public string TargetBillTypeId { get; set; }
        public long TargetOrgId { get; set; }
        public Dictionary<string, object> CustomParams { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class ConvertServiceHelper
    {
        public static List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            var rows = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM T_META_CONVERTRULE WHERE FSOURCEFORMID = @src AND FTARGETFORMID = @tar", null, null,
                System.Data.CommandType.Text, new SqlParam("@src", KDDbType.String, sourceFormId), new SqlParam("@tar", KDDbType.String, targetFormId));
            return rows.Select(p => new ConvertRuleElement
            {
                Id = Convert.ToString(p["FID"]), Key = Convert.ToString(p["FKEY"]), Name = Convert.ToString(p["FNAME"]),
                SourceFormId = sourceFormId, TargetFormId = targetFormId,
                IsDefault = Convert.ToString(p["FISDEFAULT"]) == "1", Invisible = Convert.ToString(p["FINVISIBLE"]) == "1",
            }).ToList();
        }

        /// <summary>新目标单：单据头取第一张源单同标识字段，每个选中的源单体行成为目标第一个单据体的一行。</summary>
        public static ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option)
        {
            // In this stub the option argument is ignored, and fields are matched only by equal
            // keys between source and target; the convert rule's own field mappings, which the
            // real push applies, are never read.
            var result = new ConvertOperationResult();
            var source = MetaDataServiceHelper.GetFormMetaData(ctx, args.ConvertRule.SourceFormId).BusinessInfo;
            var target = MetaDataServiceHelper.GetFormMetaData(ctx, args.ConvertRule.TargetFormId).BusinessInfo;
            var bills = args.SelectedRows.Select(p => p.PrimaryKeyValue).Distinct()
                .Select(p => BusinessDataServiceHelper.LoadSingle(ctx, p, source.GetDynamicObjectType())).ToList();
            if (bills.Count == 0 || bills.Any(p => p == null))
            {
                result.IsSuccess = false;
                result.ValidationErrors.Add(new ValidationErrorInfo { Message = "源单不存在！" });
                return result;
            }
            var data = new DynamicObject(target.GetDynamicObjectType()) { ["Id"] = 0L };
            Copy(target.Head, source, bills[0], data);
            var entry = target.Entrys.FirstOrDefault(p => p is EntryEntity && !(p is SubEntryEntity));
            foreach (var row in args.SelectedRows.Where(p => entry != null && !string.IsNullOrWhiteSpace(p.EntryPrimaryKeyValue)))
            {
                var bill = bills.First(p => Convert.ToString(p["Id"]) == row.PrimaryKeyValue);
                var sourceEntry = source.GetEntity(row.EntryEntityKey);
                var sourceRow = ((DynamicObjectCollection)bill[sourceEntry.EntryName]).FirstOrDefault(p => Convert.ToString(p["Id"]) == row.EntryPrimaryKeyValue);
                if (sourceRow == null) continue;
                var rows = (DynamicObjectCollection)data[entry.EntryName];
                var item = new DynamicObject(entry.DynamicObjectType) { ["Id"] = 0L, ["Seq"] = rows.Count + 1 };
                Copy(entry, source, sourceRow, item);
                rows.Add(item);
            }
            if (target.MainOrgField != null && args.TargetOrgId != 0) SetRef(ctx, target.MainOrgField, data, args.TargetOrgId);
            if (target.GetBillTypeField() != null && !string.IsNullOrWhiteSpace(args.TargetBillTypeId)) SetRef(ctx, target.GetBillTypeField(), data, args.TargetBillTypeId);
            result.TargetDataEntities.Add(new ExtendedDataEntity(data));
            return result;
        }

        private static void Copy(Entity entity, BusinessInfo source, DynamicObject from, DynamicObject to)
        {
            foreach (var field in entity.Fields)
            {
                var sourceField = source.GetField(field.Key);
                if (sourceField == null || !from.DynamicObjectType.Properties.Contains(sourceField.PropertyName) || field.FieldName == "FDOCUMENTSTATUS") continue;
                to[field.PropertyName] = from[sourceField.PropertyName];
                if (field is BaseDataField && sourceField is BaseDataField) to[field.PropertyName + "_Id"] = from[sourceField.PropertyName + "_Id"];
            }
        }

        private static void SetRef(Context ctx, Field field, DynamicObject data, object id)
        {
            var lookUp = field as BaseDataField;
            if (lookUp == null) { data[field.PropertyName] = id; return; }
            data[field.PropertyName] = BusinessDataServiceHelper.Load(ctx, lookUp.LookUpInfo, id, 1);
            data[field.PropertyName + "_Id"] = id;
        }
    }
}
