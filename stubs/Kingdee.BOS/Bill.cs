// Stand-in for the Kingdee K3 Cloud host: the bill view and model over one DynamicObject, the form plug-ins,
// the open parameter and the operation options.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Core
{
    public static class FormConst
    {
        public const string PlugIns = "PlugIns";
    }

    public enum CreateFrom { Default, Push, Draw, Copy }
}

namespace Kingdee.BOS.Core.Metadata
{
    public enum OperationStatus { ADDNEW, EDIT, VIEW }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        public virtual void PreOpenForm(PreOpenFormEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    using Kingdee.BOS.Core.Bill;

    public class PreOpenFormEventArgs
    {
        public PreOpenFormEventArgs(Context context, BillOpenParameter openParameter)
        {
            Context = context;
            OpenParameter = openParameter;
        }

        public Context Context { get; private set; }
        public BillOpenParameter OpenParameter { get; private set; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    using Kingdee.BOS.Core.DynamicForm.PlugIn;

    public abstract class AbstractBillPlugIn : AbstractDynamicFormPlugIn
    {
        public virtual void BeforeSave(BeforeSaveEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn.Args
{
    public class BeforeSaveEventArgs
    {
        public BeforeSaveEventArgs(DynamicObject[] dataEntities)
        {
            DataEntities = dataEntities;
        }

        public DynamicObject[] DataEntities { get; private set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public static class OperateOptionUtils
    {
        public static void SetIgnoreWarning(OperateOption option, bool value) => option.SetVariableValue("IgnoreWarning", value);
        public static void SetIgnoreScopeValidateFlag(OperateOption option, bool value) => option.SetVariableValue("IgnoreScopeValidateFlag", value);
    }
}

namespace Kingdee.BOS.Core.Bill
{
    public class BillOpenParameter
    {
        private readonly Dictionary<string, object> _custom = new Dictionary<string, object>();

        /// <summary>
        /// The layoutId argument is dropped in this stub, whereas the platform's open parameter
        /// keeps it as its LayoutId.
        /// </summary>
        public BillOpenParameter(string formId, string layoutId)
        {
            FormId = formId;
        }

        public string FormId { get; private set; }
        public Context Context { get; set; }
        public string ServiceName { get; set; }
        public string PageId { get; set; }
        public FormMetadata FormMetaData { get; set; }
        public OperationStatus Status { get; set; }
        public object PkValue { get; set; }
        public CreateFrom CreateFrom { get; set; }
        public string GroupId { get; set; }
        public long ParentId { get; set; }
        public string DefaultBillTypeId { get; set; }
        public string DefaultBusinessFlowId { get; set; }

        public void SetCustomParameter(string key, object value) => _custom[key] = value;

        public object GetCustomParameter(string key) => _custom.TryGetValue(key, out object v) ? v : null;

        public object GetBillOptionParameter(string key) => GetCustomParameter(key);
    }

    public interface IBillModel : IDisposable
    {
        BusinessInfo BusinessInfo { get; }
        DynamicObject DataObject { get; set; }
        void Load(object pkValue);
        void SetItemValueByID(string key, object id, int row);
        void SetItemValueByNumber(string key, string number, int row);
        object GetValue(string key);
        object GetValue(string key, int row);
        object GetValue(Field field, int row);
        void CreateNewEntryRow(string key);
        void CreateNewEntryRow(Entity entity, int row);
        void CreateNewEntryRow(DynamicObject parent, SubEntryEntity entity, int row);
        int GetEntryRowCount(string key);
        void DeleteEntryRow(string key, int row);
        void DeleteEntryData(string key);
        void SetEntryCurrentRowIndex(string key, int row);
        object GetEntryPKValue(string key, int row);
        DynamicObjectCollection GetEntityDataObject(Entity entity);
        DynamicObject GetEntityDataObject(Entity entity, int row);
        void ClearNoDataRow();
    }

    public interface IBillView
    {
        BusinessInfo BillBusinessInfo { get; }
        BusinessInfo BusinessInfo { get; }
        Context Context { get; }
        IBillModel Model { get; }
        BillOpenParameter OpenParameter { get; }
        void InvokeFieldUpdateService(string key, int row);
        void Close();
    }

    /// <summary>单据视图：打开时按打开参数新建一张单据（组织、单据类型）。</summary>
    public class BillView : IBillView
    {
        public BillView(BillOpenParameter openParameter)
        {
            OpenParameter = openParameter;
            Model = new BillModel(openParameter);
        }

        public BusinessInfo BillBusinessInfo => Model.BusinessInfo;
        public BusinessInfo BusinessInfo => Model.BusinessInfo;
        public Context Context => OpenParameter.Context;
        public IBillModel Model { get; private set; }
        public BillOpenParameter OpenParameter { get; private set; }

        /// <summary>替身没有值更新规则。</summary>
        public void InvokeFieldUpdateService(string key, int row) { }

        public void Close() { }
    }

    public class BillModel : IBillModel
    {
        private readonly Context _context;
        private readonly Dictionary<string, int> _current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A new bill here gets only the main organization from the context and the default bill
        /// type, while the platform's model also fills in the default values its fields define.
        /// </summary>
        public BillModel(BillOpenParameter openParameter)
        {
            _context = openParameter.Context;
            BusinessInfo = openParameter.FormMetaData.BusinessInfo;
            DataObject = new DynamicObject(BusinessInfo.GetDynamicObjectType());
            if (BusinessInfo.MainOrgField != null) SetItemValueByID(BusinessInfo.MainOrgField.Key, _context.CurrentOrganizationInfo.ID, 0);
            if (BusinessInfo.GetBillTypeField() != null && !string.IsNullOrWhiteSpace(openParameter.DefaultBillTypeId))
            {
                SetItemValueByID(BusinessInfo.GetBillTypeField().Key, openParameter.DefaultBillTypeId, 0);
            }
        }

        public BusinessInfo BusinessInfo { get; private set; }

        public DynamicObject DataObject { get; set; }

        public void Load(object pkValue)
        {
            DataObject = BusinessDataServiceHelper.LoadSingle(_context, pkValue, BusinessInfo.GetDynamicObjectType())
                ?? throw new KDException("LOAD", string.Format("单据 {0} 不存在！", pkValue));
        }

        private Field Field(string key) => BusinessInfo.GetField(key) ?? throw new KDException("FIELD", "未找到字段 " + key);

        /// <summary>字段所在的数据包：单据头，或单据体（子单据体取当前父行）的第 row 行。</summary>
        private DynamicObject Row(Entity entity, int row)
        {
            if (!(entity is EntryEntity)) return DataObject;
            var rows = Rows(entity);
            return row >= 0 && row < rows.Count ? rows[row] : null;
        }

        private DynamicObjectCollection Rows(Entity entity)
        {
            var sub = entity as SubEntryEntity;
            if (sub == null) return (DynamicObjectCollection)DataObject[entity.EntryName];
            _current.TryGetValue(sub.ParentEntity.Key, out int parentRow);
            return (DynamicObjectCollection)Row(sub.ParentEntity, parentRow)[entity.EntryName];
        }

        /// <summary>
        /// Values are written straight into the data packet in this stub, with no DataChanged or
        /// other plug-in events, which the platform's model raises on each change.
        /// </summary>
        public void SetItemValueByID(string key, object id, int row)
        {
            var field = Field(key);
            var data = Row(field.Entity, row) ?? throw new KDException("ROW", string.Format("第 {0} 行不存在", row));
            var lookUp = field as BaseDataField;
            if (lookUp == null)
            {
                data[field.PropertyName] = BusinessDataServiceHelper.ToValue(field, id);
                return;
            }
            var refData = BusinessDataServiceHelper.IsEmpty(id) ? null : BusinessDataServiceHelper.Load(_context, lookUp.LookUpInfo, id, 1);
            data[field.PropertyName] = refData;
            data[field.PropertyName + "_Id"] = refData?["Id"];
        }

        /// <summary>按引用表单的编码字段找内码；字段指定了组织字段而引用表单有主组织时，限于该组织。</summary>
        public void SetItemValueByNumber(string key, string number, int row)
        {
            var lookUp = Field(key) as BaseDataField ?? throw new KDException("FIELD", key + " 不是基础资料字段");
            object id = null;
            if (!string.IsNullOrWhiteSpace(number))
            {
                var info = lookUp.LookUpInfo;
                var filter = string.Format("{0} = @number", info.GetBillNoField().FieldName);
                var parms = new List<SqlParam> { new SqlParam("@number", KDDbType.String, number) };
                var org = string.IsNullOrWhiteSpace(lookUp.OrgFieldKey) ? null : GetValue(lookUp.OrgFieldKey, row) as DynamicObject;
                if (org != null && info.MainOrgField != null)
                {
                    filter += string.Format(" AND {0} = @org", info.MainOrgField.FieldName);
                    parms.Add(new SqlParam("@org", KDDbType.Object, org["Id"]));
                }
                var query = new QueryBuilderParemeter { FormId = lookUp.LookUpObject.FormId, FilterClauseWihtKey = filter };
                query.SelectItems.Add(new Kingdee.BOS.Core.SqlBuilder.SelectorItemInfo(info.GetForm().PkFieldName));
                id = QueryServiceHelper.GetDynamicObjectCollection(_context, query, parms).Select(p => p[info.GetForm().PkFieldName]).FirstOrDefault();
            }
            SetItemValueByID(key, id, row);
        }

        public object GetValue(string key) => GetValue(key, 0);

        public object GetValue(string key, int row) => GetValue(Field(key), row);

        public object GetValue(Field field, int row) => Row(field.Entity, row)?[field.PropertyName];

        public void CreateNewEntryRow(string key) => CreateNewEntryRow(BusinessInfo.GetEntity(key), GetEntryRowCount(key));

        public void CreateNewEntryRow(Entity entity, int row) => Insert(Rows(entity), entity, row);

        public void CreateNewEntryRow(DynamicObject parent, SubEntryEntity entity, int row) => Insert((DynamicObjectCollection)parent[entity.EntryName], entity, row);

        private static void Insert(DynamicObjectCollection rows, Entity entity, int row)
        {
            rows.Insert(Math.Min(Math.Max(row, 0), rows.Count), new DynamicObject(entity.DynamicObjectType) { ["Id"] = 0L });
            for (int i = 0; i < rows.Count; i++) rows[i]["Seq"] = i + 1;
        }

        public int GetEntryRowCount(string key) => Rows(BusinessInfo.GetEntity(key)).Count;

        public void DeleteEntryRow(string key, int row) => Rows(BusinessInfo.GetEntity(key)).RemoveAt(row);

        public void DeleteEntryData(string key) => Rows(BusinessInfo.GetEntity(key)).Clear();

        public void SetEntryCurrentRowIndex(string key, int row) => _current[key] = row;

        public object GetEntryPKValue(string key, int row) => Rows(BusinessInfo.GetEntity(key))[row]["Id"];

        public DynamicObjectCollection GetEntityDataObject(Entity entity) => Rows(entity);

        public DynamicObject GetEntityDataObject(Entity entity, int row) => Row(entity, row);

        /// <summary>删掉单据体中没有任何字段值的行。</summary>
        public void ClearNoDataRow()
        {
            foreach (var entity in BusinessInfo.Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity)))
            {
                var rows = Rows(entity);
                foreach (var row in rows.Where(r => entity.Fields.All(f => BusinessDataServiceHelper.IsEmpty(r[f.PropertyName]))).ToList()) rows.Remove(row);
            }
        }

        public void Dispose()
        {
            DataObject = null;
        }
    }
}
