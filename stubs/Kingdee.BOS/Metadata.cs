// Stand-in for the Kingdee K3 Cloud host: form metadata. Each form is a row of T_META_OBJECTTYPE whose FKERNELXML
// holds the stand-in's own small XML:
//   <Form Id Pk BillNo MainOrg BillType FormIdField ServiceName ElementType InheritId>
//     <Operation Id Key/> <PlugIn>Type, Assembly</PlugIn> <Link Parent Table/>
//     <Entity Key Type="Head|SubHead|Entry|SubEntry" Table Pk Parent Split="A,B">
//       <Field Key Name Type Column Property LookUp Org Must="1" Source> <Item Value Name/> </Field>
// A row whose FKERNELXML is a <FormMetadata> delta over FBASEOBJECTID is the base form with the delta's plug-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS
{
    /// <summary>多语言文本：按语言 LCID 取值，没有时取中文或第一个。</summary>
    public class LocaleValue : Dictionary<int, string>
    {
        public new string this[int lcid]
        {
            get
            {
                if (TryGetValue(lcid, out string v) || TryGetValue(2052, out v)) return v;
                return Values.FirstOrDefault() ?? "";
            }
            set { base[lcid] = value; }
        }

        public override string ToString() => this[2052];
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONArray : List<object>
    {
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class Element
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name ?? Key;
    }

    public class LayoutInfo
    {
        public string Id { get; set; }
    }

    public class FormMetadata
    {
        public string Id { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        /// <summary>
        /// The layout returned here carries only the form Id and no appearance elements, unlike the
        /// real layout, which holds the form's controls and their settings.
        /// </summary>
        public LayoutInfo GetLayoutInfo() => new LayoutInfo { Id = Id };
    }

    public class BusinessInfo
    {
        internal Context Context { get; set; }
        internal Form Form { get; set; }
        internal string BillNoKey, MainOrgKey, BillTypeKey;
        private DynamicObjectType _type;

        public List<Entity> Entrys { get; } = new List<Entity>();

        public Form GetForm() => Form;

        public Entity GetEntity(string key) => Entrys.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        public Field GetField(string key) => GetFieldList().FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        public List<Field> GetFieldList() => Entrys.SelectMany(p => p.Fields).ToList();

        public Field GetBillNoField() => BillNoKey == null ? null : GetField(BillNoKey);

        public Field MainOrgField => MainOrgKey == null ? null : GetField(MainOrgKey);

        public Field GetBillTypeField() => BillTypeKey == null ? null : GetField(BillTypeKey);

        public HeadEntity Head => Entrys.OfType<HeadEntity>().First();

        /// <summary>单据的数据包类型：Id、各字段属性，单据体为集合属性。</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            if (_type != null) return _type;
            var type = _type = new DynamicObjectType(Form.Id) { Metadata = this };
            type.RegisterSimpleProperty("Id", typeof(object));
            foreach (var entity in Entrys.Where(p => p is HeadEntity || p is SubHeadEntity)) Register(type, entity);
            foreach (var entity in Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity))) RegisterEntry(type, entity);
            return type;
        }

        private void RegisterEntry(DynamicObjectType owner, Entity entity)
        {
            var item = new DynamicObjectType(entity.Key) { Metadata = this };
            item.RegisterSimpleProperty("Id", typeof(object));
            item.RegisterSimpleProperty("Seq", typeof(int));
            Register(item, entity);
            entity.DynamicProperty = owner.RegisterCollectionProperty(entity.EntryName, item);
            entity.DynamicObjectType = item;
            foreach (var sub in Entrys.OfType<SubEntryEntity>().Where(p => p.ParentEntity == entity)) RegisterEntry(item, sub);
        }

        private void Register(DynamicObjectType type, Entity entity)
        {
            if (!(entity is EntryEntity)) entity.DynamicObjectType = type;
            foreach (var field in entity.Fields)
            {
                if (field is BaseDataField)
                {
                    field.DynamicProperty = type.RegisterComplexProperty(field.PropertyName, null);
                    type.RegisterSimpleProperty(field.PropertyName + "_Id", typeof(object));
                }
                else
                {
                    field.DynamicProperty = type.RegisterSimpleProperty(field.PropertyName, field.ValueType);
                }
            }
        }
    }

    /// <summary>元数据的读取、解析与缓存。</summary>
    internal static class MetadataStore
    {
        private static readonly ConcurrentDictionary<string, FormMetadata> _cache = new ConcurrentDictionary<string, FormMetadata>();

        internal static FormMetadata Get(Context ctx, string formId)
        {
            var row = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FMODIFYDATE FROM T_META_OBJECTTYPE WHERE FID = @id", null, null,
                System.Data.CommandType.Text, new SqlParam("@id", KDDbType.String, formId)).FirstOrDefault();
            if (row == null) return null;
            var key = DBUtils.DataSource + "|" + ctx.DBId + "|" + formId + "|" + Convert.ToString(row["FMODIFYDATE"]);
            return _cache.GetOrAdd(key, k => Parse(ctx, formId));
        }

        private static FormMetadata Parse(Context ctx, string formId)
        {
            var root = Kernel(ctx, formId);
            if (A(root, "Id") != formId)
            {
                root.SetAttributeValue("InheritId", A(root, "Id"));
                root.SetAttributeValue("Id", formId);
            }
            return Build(ctx, root);
        }

        private static XElement Kernel(Context ctx, string formId)
        {
            var xml = DBUtils.ExecuteScalar<string>(ctx, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID = @id", null, new SqlParam("@id", KDDbType.String, formId));
            var root = XElement.Parse(xml);
            if (root.Name.LocalName == "Form") return root;
            var baseId = DBUtils.ExecuteScalar<string>(ctx, "SELECT FBASEOBJECTID FROM T_META_OBJECTTYPE WHERE FID = @id", null, new SqlParam("@id", KDDbType.String, formId));
            var kernel = Kernel(ctx, baseId);
            foreach (var cls in root.Descendants("FormPlugins").Elements("PlugIn").Elements("ClassName")) kernel.Add(new XElement("PlugIn", cls.Value));
            return kernel;
        }

        private static string A(XElement e, string name) => (string)e.Attribute(name);

        private static FormMetadata Build(Context ctx, XElement root)
        {
            var info = new BusinessInfo { Context = ctx, BillNoKey = A(root, "BillNo"), MainOrgKey = A(root, "MainOrg"), BillTypeKey = A(root, "BillType") };
            var form = info.Form = new Form
            {
                Id = A(root, "Id"), Key = A(root, "Id"), Name = A(root, "Name"), PkFieldName = A(root, "Pk") ?? "FID",
                FormIdFieldName = A(root, "FormIdField"), FormServiceName = A(root, "ServiceName") ?? "BillService",
                InheritId = A(root, "InheritId") ?? "", ElementType = (int?)root.Attribute("ElementType") ?? 100,
            };
            form.FormOperations.AddRange(root.Elements("Operation").Select(p => new FormOperation { Id = A(p, "Id"), Operation = A(p, "Key") }));
            form.PlugInClasses.AddRange(root.Elements("PlugIn").Select(p => p.Value.Trim()));
            form.LinkSet.LinkEntitys.AddRange(root.Elements("Link").Select(p => new LinkEntity { ParentEntityKey = A(p, "Parent"), TableName = A(p, "Table") }));
            foreach (var e in root.Elements("Entity"))
            {
                Entity entity;
                switch (A(e, "Type"))
                {
                    case "Head": entity = new HeadEntity(); break;
                    case "SubHead": entity = new SubHeadEntity(); break;
                    case "SubEntry": entity = new SubEntryEntity { ParentEntityKey = A(e, "Parent") }; break;
                    default: entity = new EntryEntity(); break;
                }
                entity.Key = A(e, "Key");
                entity.Name = A(e, "Name");
                entity.TableName = A(e, "Table");
                entity.EntryPkFieldName = A(e, "Pk") ?? form.PkFieldName;
                entity.EntryName = entity is HeadEntity ? "" : entity.Key;
                entity.BusinessInfo = info;
                entity.SplitTables.AddRange((A(e, "Split") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => new SplitTable { Suffix = p.Trim() }));
                foreach (var f in e.Elements("Field")) entity.Fields.Add(BuildField(info, entity, f));
                info.Entrys.Add(entity);
            }
            foreach (var sub in info.Entrys.OfType<SubEntryEntity>()) sub.ParentEntity = info.GetEntity(sub.ParentEntityKey);
            foreach (var field in info.GetFieldList().OfType<BasePropertyField>()) field.SourceField = info.GetField(field.SourceKey);
            return new FormMetadata { Id = form.Id, BusinessInfo = info };
        }

        private static Field BuildField(BusinessInfo info, Entity entity, XElement f)
        {
            Field field;
            var items = f.Elements("Item").Select(p => Tuple.Create(A(p, "Value"), A(p, "Name"))).ToList();
            switch (A(f, "Type"))
            {
                case "MultiLangText": field = new MultiLangTextField(); break;
                case "BaseData": field = new BaseDataField(); break;
                case "MulBaseData": field = new MulBaseDataField(); break;
                case "MulAssistant": field = new MulAssistantField(); break;
                case "Lot": field = new LotField(); break;
                case "Flex": field = new RelatedFlexGroupField(); break;
                case "Decimal": field = new DecimalField(); break;
                case "Integer": field = new IntegerField(); break;
                case "Date": field = new DateTimeField(); break;
                case "BillStatus": field = new BillStatusField { StatusItems = items.Select(p => new StatusItem { StatusValue = p.Item1, StatusName = p.Item2 }).ToList() }; break;
                case "ItemClassType": field = new ItemClassTypeField { LookUpObjectList = items.Select(p => new LookUpObject { FormId = p.Item1, Name = p.Item2 }).ToList() }; break;
                case "Combo": field = new ComboField(items); break;
                case "BaseProperty": field = new BasePropertyField { SourceKey = A(f, "Source") }; break;
                default: field = new TextField(); break;
            }
            field.Key = A(f, "Key");
            field.Name = A(f, "Name") ?? field.Key;
            field.FieldName = A(f, "Column") ?? field.Key.ToUpper();
            field.PropertyName = A(f, "Property") ?? field.Key;
            field.Tabindex = (int?)f.Attribute("Tabindex") ?? 0;
            field.MustInput = A(f, "Must") == "1";
            field.Entity = entity;
            var lookUp = field as BaseDataField;
            if (lookUp != null)
            {
                lookUp.Info = info;
                lookUp.LookUpObject = new LookUpObject { FormId = A(f, "LookUp") };
                lookUp.OrgFieldKey = A(f, "Org");
            }
            return field;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class FormOperation
    {
        public string Id { get; set; }
        public string Operation { get; set; }
    }

    public class LinkEntity
    {
        public string ParentEntityKey { get; set; }
        public string TableName { get; set; }
    }

    public class LinkSet
    {
        public List<LinkEntity> LinkEntitys { get; } = new List<LinkEntity>();
    }

    public class Form : Element
    {
        public string Id { get; set; }
        public string PkFieldName { get; set; }
        public string FormIdFieldName { get; set; }
        public string FormServiceName { get; set; }
        public string InheritId { get; set; }
        public int ElementType { get; set; }
        public List<FormOperation> FormOperations { get; } = new List<FormOperation>();
        public LinkSet LinkSet { get; } = new LinkSet();
        internal List<string> PlugInClasses { get; } = new List<string>();

        /// <summary>元数据中登记的表单插件的实例。</summary>
        public List<AbstractDynamicFormPlugIn> CreateFormPlugIns()
        {
            return PlugInClasses.Select(p => (AbstractDynamicFormPlugIn)Activator.CreateInstance(
                Type.GetType(p) ?? throw new TypeLoadException("PlugIn not found: " + p))).ToList();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class SplitTable
    {
        public string Suffix { get; set; }
    }

    public class Entity : Element
    {
        public string TableName { get; set; }
        public string EntryPkFieldName { get; set; }
        public string EntryName { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public List<SplitTable> SplitTables { get; } = new List<SplitTable>();
        public DynamicProperty DynamicProperty { get; internal set; }
        internal DynamicObjectType DynamicObjectType { get; set; }
        internal BusinessInfo BusinessInfo { get; set; }
    }

    public class HeadEntity : Entity { }

    public class SubHeadEntity : Entity { }

    public class EntryEntity : Entity { }

    public class SubEntryEntity : EntryEntity
    {
        public string ParentEntityKey { get; set; }
        public Entity ParentEntity { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    using Kingdee.BOS.JSON;
    using Kingdee.BOS.ServiceHelper;

    public class Field : Element
    {
        public string FieldName { get; set; }
        public string PropertyName { get; set; }
        public int Tabindex { get; set; }
        public bool MustInput { get; set; }
        public Entity Entity { get; set; }
        public List<Field> ChildrenFields { get; } = new List<Field>();
        public DynamicProperty DynamicProperty { get; internal set; }
        internal virtual Type ValueType => typeof(string);

        public virtual object GetFieldValue(DynamicObject data) => data[PropertyName];
    }

    public class TextField : Field { }

    public class DecimalField : Field { internal override Type ValueType => typeof(decimal); }

    public class IntegerField : Field { internal override Type ValueType => typeof(long); }

    public class DateTimeField : Field { internal override Type ValueType => typeof(DateTime); }

    public class MultiLangTextField : Field { internal override Type ValueType => typeof(LocaleValue); }

    public class LookUpObject
    {
        public string FormId { get; set; }
        public string Name { get; set; }
    }

    public class RefPropertyElement
    {
        public string Key { get; set; }
    }

    /// <summary>基础资料字段：属性 PropertyName 为引用的数据包，PropertyName_Id 为其内码。</summary>
    public class BaseDataField : Field
    {
        internal BusinessInfo Info { get; set; }
        public LookUpObject LookUpObject { get; set; }
        public string OrgFieldKey { get; set; }

        internal BusinessInfo LookUpInfo => FormMetaDataCache.GetCachedFormMetaData(Info.Context, LookUpObject.FormId).BusinessInfo;

        public DynamicObjectType RefFormDynamicObjectType => LookUpInfo.GetDynamicObjectType();

        public Field NumberProperty => LookUpInfo.GetBillNoField();

        public Field NameProperty => LookUpInfo.GetField("FName");

        public List<RefPropertyElement> RefPropertyKeys => LookUpInfo.Head.Fields.Select(p => new RefPropertyElement { Key = p.Key }).ToList();

        /// <summary>引用数据包上某字段的原值。</summary>
        public object GetRefPropertyValue2(DynamicObject refData, string key)
        {
            var field = LookUpInfo.GetField(key);
            return refData == null || field == null ? null : refData[field.PropertyName];
        }

        /// <summary>引用数据包上某字段的显示值：引用的基础资料取其编码。</summary>
        public object GetRefPropertyValue(DynamicObject refData, string key)
        {
            var value = GetRefPropertyValue2(refData, key);
            var inner = LookUpInfo.GetField(key) as BaseDataField;
            if (value is DynamicObject && inner != null) return inner.GetRefPropertyValue2((DynamicObject)value, inner.NumberProperty.Key);
            return value;
        }
    }

    public class MulBaseDataField : BaseDataField { }

    public class MulAssistantField : BaseDataField { }

    public class LotField : BaseDataField { }

    /// <summary>关联弹性域：引用弹性域表单的数据包，编码与名称按其字段顺序拼接。</summary>
    public class RelatedFlexGroupField : BaseDataField
    {
        public BusinessInfo RelateFlexBusinessInfo => LookUpInfo;

        public string RelatedBDFlexItemLinkField => LookUpObject.FormId;

        public void GetBindSinleValue(string key, DynamicObject data, JSONArray values, int row, bool flag)
        {
            var refData = data[PropertyName] as DynamicObject;
            var field = LookUpInfo.GetField(key);
            var value = refData == null || field == null ? null : refData[field.PropertyName];
            var baseField = field as BaseDataField;
            if (value is DynamicObject && baseField != null)
            {
                values.Add(new[] { baseField.GetRefPropertyValue2((DynamicObject)value, baseField.NumberProperty.Key), baseField.GetRefPropertyValue2((DynamicObject)value, "FName") });
            }
            else if (value != null)
            {
                values.Add(new[] { value, value });
            }
        }

        public string GetDisplayName(JSONArray values, string separator) => string.Join(separator, values.Cast<object[]>().Select(p => Convert.ToString(p[1])));

        public string GetNumber(JSONArray values, string separator) => string.Join(separator, values.Cast<object[]>().Select(p => Convert.ToString(p[0])));
    }

    public class StatusItem
    {
        public string StatusValue { get; set; }
        public string StatusName { get; set; }
    }

    public class BillStatusField : Field
    {
        public List<StatusItem> StatusItems { get; set; } = new List<StatusItem>();
    }

    public class ItemClassTypeField : Field
    {
        public List<LookUpObject> LookUpObjectList { get; set; } = new List<LookUpObject>();
    }

    /// <summary>下拉列表：EnumObject["Items"] 为 Value、Caption 行。</summary>
    public class ComboField : Field
    {
        public ComboField(IEnumerable<Tuple<string, string>> items)
        {
            var itemType = new DynamicObjectType("EnumItem");
            itemType.RegisterSimpleProperty("Value", typeof(string));
            itemType.RegisterSimpleProperty("Caption", typeof(LocaleValue));
            var type = new DynamicObjectType("EnumObject");
            type.RegisterCollectionProperty("Items", itemType);
            EnumObject = new DynamicObject(type);
            var rows = (DynamicObjectCollection)EnumObject["Items"];
            foreach (var item in items) rows.Add(new DynamicObject(itemType) { ["Value"] = item.Item1, ["Caption"] = new LocaleValue { [2052] = item.Item2 } });
        }

        public DynamicObject EnumObject { get; private set; }
    }

    public class BasePropertyField : Field
    {
        internal string SourceKey { get; set; }
        public Field SourceField { get; set; }
    }

    public partial class LocalDynamicObjectCollection
    {
        /// <summary>某语言的行，没有时新建。</summary>
        public DynamicObject GetOrCreateItemByLocaleId(int lcid)
        {
            var item = this.FirstOrDefault(p => Convert.ToInt32(p["LocaleId"]) == lcid);
            if (item == null)
            {
                item = new DynamicObject(DynamicCollectionItemPropertyType) { ["LocaleId"] = lcid };
                Add(item);
            }
            return item;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        public static FormMetadata GetFormMetaData(Context ctx, string formId)
        {
            return MetadataStore.Get(ctx, formId);
        }

        /// <summary>删除业务对象的元数据行。</summary>
        public static void Delete(Context ctx, string formId, object option)
        {
            var p = new List<SqlParam> { new SqlParam("@id", KDDbType.String, formId) };
            DBUtils.Execute(ctx, "DELETE FROM T_META_OBJECTTYPE_L WHERE FID = @id", p);
            DBUtils.Execute(ctx, "DELETE FROM T_META_OBJECTTYPE WHERE FID = @id", p);
        }
    }

    public static class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId)
        {
            return MetadataStore.Get(ctx, formId);
        }
    }
}
