/*
 * Copies a plain object that carries Metadata attributes into a form's data model through a
 * MetadataStoreAccessor. MetadataSchemaParser reflects the type into a schema tree rooted at
 * "FBillHead", and ParseFormSchema pulls out the id, bill-number, org and bill-type fields.
 * MetadataStoreCreator then loads an existing bill, found by id or bill number, or creates a new
 * one for the resolved org and bill type. InvokeValueForItem walks the tree recursively: header
 * fields go to row 0, while entry elements are matched to rows by their restrict values or
 * appended, and entries are optionally cleared first or pruned of unmatched rows. Every Invoke
 * overload runs parse (unless given a schema), create or reuse, assign, then ClearNoDataRow, in
 * that order.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 元数据存取方法
    /// </summary>
    public partial class MetadataStoreAction : MarshalByRefObject
    {
        #region Properties

        /// <summary>
        /// 用户环境
        /// </summary>
        public Context Context { get; private set; }

        #endregion Properties

        #region Constructors

        /// <param name="context">用户环境</param>
        public MetadataStoreAction(Context context)
        {
            // Context is used by every form-metadata and code lookup below, so it is checked up
            // front.
            Assert.ArgumentNotNull(context, "context");

            log.d(() => string.Format("New MetadataStoreAction"));

            this.Context = context;
        }

        #endregion Constructors

        /// <summary>
        /// The static logger serves the static parser methods; the instance logger serves the
        /// instance methods.
        /// </summary>
        private static readonly Log logc = new Log("MetadataStoreAction");
        private Log log = new Log("MetadataStoreAction");

        #region Public Methods

        /// <summary>
        /// 解析数据模型，获取存取对象
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="formId">表单主键</param>
        /// <param name="objectId">单据类型主键</param>
        /// <returns></returns>
        public MetadataStoreAccessor Invoke(object data, string formId = "", string objectId = "")
        {
            // The runtime type of data drives schema parsing; formId and objectId, when not blank,
            // override the values taken from the type's MetadataAttribute.
            Assert.ArgumentNotNull(data, "data");

            log.d(() => string.Format("Call Invoke: [object]{0}, {1}={2}, {3}={4}", "data", "formId", formId, "objectId", objectId));

            // 解析元数据模型
            var schema = MetadataSchemaParser(Context, data.GetType(), formId, objectId);
            // 创建新实例
            var accessor = MetadataStoreCreator(data, schema);
            // 赋值
            InvokeValueForItem(accessor, schema, 0, data);
            // 处理不存在空行
            accessor.Model.ClearNoDataRow();

            return accessor;
        }

        /// <summary>
        /// 解析数据模型，获取存取对象
        /// </summary>
        /// <param name="accessor">已存在的存取对象</param>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public void Invoke(MetadataStoreAccessor accessor, object data)
        {
            // Writes into an accessor that is already loaded or created. The schema is parsed
            // against accessor.FormId, and no objectId is passed because no bill is created here.
            Assert.ArgumentNotNull(accessor, "accessor");
            Assert.ArgumentNotNull(data, "data");

            log.d(() => string.Format("Call Invoke: [MetadataStoreAccessor]{0}, [object]{1}", "accessor", "data"));

            // 解析元数据模型
            var schema = MetadataSchemaParser(Context, data.GetType(), accessor.FormId);
            // 赋值
            InvokeValueForItem(accessor, schema, 0, data);
            // 处理不存在空行
            accessor.Model.ClearNoDataRow();
        }

        #endregion Public Methods

        #region Invokes

        /// <summary>
        /// 获取存取对象
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="schema">元数据定义</param>
        /// <returns></returns>
        internal MetadataStoreAccessor Invoke(MetadataSchema schema, object data)
        {
            // Lets a caller that already holds a parsed schema skip the reflection done by
            // MetadataSchemaParser.
            Assert.ArgumentNotNull(schema, "schema");
            Assert.ArgumentNotNull(data, "data");

            log.d(() => string.Format("Call Invoke: [MetadataSchema]{0}, [object]{1}", "schema", "data"));

            // 创建新实例
            var accessor = MetadataStoreCreator(data, schema);
            // 赋值
            InvokeValueForItem(accessor, schema, 0, data);
            // 处理不存在空行
            accessor.Model.ClearNoDataRow();

            return accessor;
        }

        /// <summary>
        /// 赋值给已存在的存取对象
        /// </summary>
        /// <param name="schema">元数据定义</param>
        /// <param name="accessor">已存在的存取对象</param>
        /// <param name="data">数据</param>
        internal void Invoke(MetadataSchema schema, MetadataStoreAccessor accessor, object data)
        {
            // Combines a pre-parsed schema with an existing accessor, so neither parsing nor bill
            // loading or creation happens.
            Assert.ArgumentNotNull(schema, "schema");
            Assert.ArgumentNotNull(accessor, "accessor");
            Assert.ArgumentNotNull(data, "data");

            log.d(() => string.Format("Call Invoke: [MetadataSchema]{0}, [MetadataStoreAccessor]{1}, [object]{2}", "schema", "accessor", "data"));

            // 赋值
            InvokeValueForItem(accessor, schema, 0, data);
            // 处理不存在空行
            accessor.Model.ClearNoDataRow();
        }

        #endregion Invokes

        #region Virtual Methods

        /// <summary>
        /// 解析元数据模型
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="schema">元数据模型</param>
        /// <returns></returns>
        protected virtual MetadataStoreAccessor MetadataStoreCreator(object data, MetadataSchema schema)
        {
            // Resolves the org first, because TryGetPkId scopes its bill-number lookup to that
            // org.
            log.d(() => string.Format("Call MetadataStoreCreator: [object]{0}, [MetadataSchema]{1}"
                , "data", "schema"));

            // 新实例存取对象
            var accessor = new MetadataStoreAccessor(Context);

            // 数据FormId
            var formId = schema.FormId;
            // 获取优先取值的组织Id
            long orgId; TryGetOrgId(data, schema, out orgId);
            // 获取主键Id
            object pkId; if (TryGetPkId(data, schema, orgId, out pkId))
            {
                // An existing bill was found by $Id or bill number, so it is loaded instead of
                // created; the bill type is not consulted on this path.
                log.d(() => string.Format("MetadataStoreCreator Result: {0}={1}, orgId={2}, pkId={3}"
                    , "formId", formId, orgId, pkId));

                // 加载表体数据
                accessor.Load(formId, pkId);
            }
            else
            {
                // 获取ObjId
                string objectId; TryGetObjId(data, schema, out objectId);

                // No existing bill was found, so an empty one is created; objectId is empty when
                // neither the data nor the schema supplies a bill type.
                log.d(() => string.Format("MetadataStoreCreator Result: {0}={1}, orgId={2}, objectId={3}"
                    , "formId", formId, orgId, objectId));

                // 创建空表单数据
                accessor.Creator(orgId, schema.FormId, objectId);

                // Only new bills of forms that declare a FormIdFieldName get the form's own Id
                // written into FFormId; loaded bills keep their stored value.
                if (!string.IsNullOrWhiteSpace(accessor.Form.BusinessInfo.GetForm().FormIdFieldName))
                {
                    accessor.Model.DataObject["FFormId"] = accessor.Form.BusinessInfo.GetForm().Id;
                }
            }

            return accessor;
        }

        /// <summary>
        /// 获取主键Id
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="schema">元数据定义</param>
        /// <param name="orgId">使用组织Id</param>
        /// <param name="id">主键Id</param>
        /// <returns></returns>
        protected virtual bool TryGetPkId(object data, MetadataSchema schema, long orgId, out object id)
        {
            // The $Id value takes precedence over the bill number. A false result means the caller
            // creates a new bill.
            log.d(() => string.Format("Call TryGetPkId: [object]{0}, [MetadataSchema]{1}, {2}={3}, out [object]{4}"
                , "data", "schema", "orgId", orgId, "id"));

            // Starts at null so a false return always leaves id as null.
            id = null;
            // 获取@数据
            if (schema.PkId != null && schema.PkId.IsRestrict)
            {
                // An effective $Id value is trusted directly without a database check, and only
                // when the $Id property is flagged Restrict.
                id = schema.PkId.Property.GetValue(data, null);
                if (Util.IsEffectiveValue(id)) { return true; }
            }
            // 获取单据编码数据
            if (schema.PkCode != null && schema.PkCode.IsRestrict)
            {
                // Otherwise the bill number is looked up in this form within orgId; the Id of a
                // match, as long, becomes the key.
                var value = schema.PkCode.Property.GetValue(data, null);
                var obj = MetadataStoreAccessor.GetDynamicValueByCode(Context, schema.FormId, Util.Cast<string>(value), orgId);
                if (obj != null) { id = KUtil.Get<long>(obj, "Id"); return true; }
            }

            // Neither key produced a bill.
            return false;
        }

        /// <summary>
        /// 获取使用组织Id
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="schema">元数据定义</param>
        /// <param name="id">使用组织Id</param>
        /// <returns></returns>
        protected virtual bool TryGetOrgId(object data, MetadataSchema schema, out long id)
        {
            // Resolves the org the bill belongs to from the data, falling back to the user's
            // current organization.
            log.d(() => string.Format("Call TryGetOrgId: [object]{0}, [MetadataSchema]{1}, out [object]{2}", "data", "schema", "id"));

            // This default stays in place whenever the data has no usable org value or an org code
            // is not found.
            id = Context.CurrentOrganizationInfo.ID;

            if (schema.PkOrgId != null)
            {
                var value = schema.PkOrgId.Property.GetValue(data, null);
                if (Util.IsEffectiveValue(value))
                {
                    // Strings, and any value whose field is typed Number, are treated as org codes
                    // and looked up in ORG_Organizations. For example, the string "100" is
                    // searched as a code and not used as Id 100.
                    if (Util.IsString(value) || schema.PkOrgId.Type == OpValues.Number)
                    {
                        var obj = MetadataStoreAccessor.GetDynamicValueByCode(Context, "ORG_Organizations", Util.Cast<string>(value), 0);
                        if (obj != null) { id = KUtil.Get<long>(obj, "Id"); return true; }
                    }
                    else if (Util.IsNumeric(value))
                    {
                        // A non-string numeric value on a field not typed Number is taken as the
                        // org Id itself.
                        id = Util.Cast<long>(value);
                        return true;
                    }
                }
            }

            // Always returns true, including when the fallback org was kept.
            return true;
        }

        /// <summary>
        /// 获取单据类型主键
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="schema">元数据定义</param>
        /// <param name="id">单据类型主键</param>
        /// <returns></returns>
        protected virtual bool TryGetObjId(object data, MetadataSchema schema, out string id)
        {
            // Resolves the bill type for a new bill from the data first, then from the schema's
            // ObjectId.
            log.d(() => string.Format("Call TryGetObjId: [object]{0}, [MetadataSchema]{1}, out [object]{2}", "data", "schema", "id"));

            if (schema.PkObjId != null)
            {
                var value = schema.PkObjId.Property.GetValue(data, null);
                if (Util.IsEffectiveValue(value))
                {
                    // A Number-typed value is a bill-type code looked up in BOS_BillType. If the
                    // code is not found, the method falls through to schema.ObjectId.
                    if (schema.PkObjId.Type == OpValues.Number)
                    {
                        var obj = MetadataStoreAccessor.GetDynamicValueByCode(Context, "BOS_BillType", Util.Cast<string>(value), 0);
                        if (obj != null) { id = KUtil.Get<string>(obj, "Id"); return true; }
                    }
                    else { id = value.ToString(); return true; }
                }
            }

            // Comes from the MetadataAttribute on the type or from the objectId passed to Invoke,
            // whichever the parser set last.
            if (!string.IsNullOrWhiteSpace(schema.ObjectId))
            {
                id = schema.ObjectId; return true;
            }

            // Ends with an empty string and false when no bill type is found.
            id = "";

            return false;
        }

        #endregion Virtual Methods

        #region Invoke Methods

        /// <summary>
        /// 赋值给一个属性或表体
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="item">元数据项目</param>
        /// <param name="row">当前行</param>
        /// <param name="data">数据</param>
        protected virtual void InvokeValueForItem(MetadataStoreAccessor accessor, MetadataItemSchema item, int row, object data)
        {
            // Dispatches on the item's runtime type, with property schemas checked first; an item
            // that is neither kind is ignored.
            log.d(() => string.Format("Call InvokeValueForItem: [MetadataStoreAccessor]{0}, [MetadataItemSchema]{1}, {2}.Key={3}, {4}={5}, [object]{6}"
                , "accessor", "item", "item", item.Key, "row", row, "data"));

            // Property items write one field at the given row and stop here.
            if (item is MetadataPropertySchema)
            {
                InvokeValueForProperty(accessor, item as MetadataPropertySchema, row, data);
                return;
            }
            if (item is MetadataEntitySchema)
            {
                InvokeValueForEntite(accessor, item as MetadataEntitySchema, row, data);
            }
        }

        /// <summary>
        /// 赋值给表体
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="item">元数据项目</param>
        /// <param name="row">当前行</param>
        /// <param name="data">数据</param>
        protected virtual void InvokeValueForEntite(MetadataStoreAccessor accessor, MetadataEntitySchema entite, int row, object data)
        {
            // Writes one entity, header or entry, from its data, which may be a single object or a
            // generic collection.
            log.d(() => string.Format("Call InvokeValueForEntite: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, {2}.Key={3}, {4}.IsClear={5}, {6}.IsRemoveNotExist={7}, {8}.IsEnumerator={9}, {10}={11}, [object]{12}"
                , "accessor", "entite", "entite", entite.Key, "entite", entite.IsClear, "entite", entite.IsRemoveNotExist, "entite", entite.IsEnumerator, "row", row, "data"));

            // Only the root schema has no Property, so it receives the whole data object while
            // child entities read their own member.
            var value = (entite.Property == null) ? data : entite.Property.GetValue(data, null);
            // Looks up the entity by key, e.g. "FBillHead" for the root. If the result is neither
            // a header nor an entry type, nothing is written.
            var entity = accessor.Form.BusinessInfo.GetEntity(entite.Key);

            #region 数据比对

            // 过滤NULL值
            if (value == null) { return; }

            #endregion 数据比对

            // Header and sub-header data always go to row 0, so for a collection each later
            // element overwrites the values of the earlier one.
            if ((entity is Kingdee.BOS.Core.Metadata.EntityElement.HeadEntity || entity is Kingdee.BOS.Core.Metadata.EntityElement.SubHeadEntity))
            {
                foreach (var obj in DataEnumerator(value))
                {
                    InvokeValueForRow(accessor, entite, 0, obj);
                }
            }
            // Each entry element is matched to an existing row or given a new one. The row indexes
            // touched are collected so that unmatched rows can be pruned afterwards.
            if ((entity is Kingdee.BOS.Core.Metadata.EntityElement.SubEntryEntity || entity is Kingdee.BOS.Core.Metadata.EntityElement.EntryEntity))
            {
                // 清空表体数据
                if (entite.IsClear) { accessor.Model.DeleteEntryData(entite.Key); }
                // 根据@、$赋值
                List<int> indexs = new List<int>();
                // When IsClear has emptied the entry, no row can match, so every element appends a
                // new row.
                foreach (var obj in DataEnumerator(value))
                {
                    var _row = FindOrCreateRowByRestricts(accessor, entite, obj);
                    InvokeValueForRow(accessor, entite, _row, obj);
                    indexs.Add(_row);
                }
                // Rows not listed in indexs are deleted, which keeps only the rows this data
                // wrote.
                if (entite.IsRemoveNotExist) { RemoveRowByIndexs(accessor, entite, indexs); }
            }
        }

        /// <summary>
        /// 赋值到行
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="property">元数据项目</param>
        /// <param name="row">当前行</param>
        /// <param name="data">数据</param>
        protected virtual void InvokeValueForRow(MetadataStoreAccessor accessor, MetadataEntitySchema entite, int row, object value)
        {
            // Writes every child item of the entity for one row, recursing into nested entities.
            log.d(() => string.Format("Call InvokeValueForRow: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, {2}={3}, [object]{4}"
                , "accessor", "entite", "row", row, "value"));

            // Makes the target row current for this entity before any of its fields are set.
            accessor.Model.SetEntryCurrentRowIndex(entite.Key, row);

            // Restrict properties are not in Properties, so they are not written here; nested
            // entries find their own rows whatever row is passed.
            if (entite.Properties != null && entite.Properties.Count > 0)
            {
                foreach (var item in entite.Properties)
                {
                    InvokeValueForItem(accessor, item, row, value);
                }
            }
        }

        /// <summary>
        /// Returns the index of the first matching row, or of a newly appended row when none
        /// matches.
        /// </summary>
        private int FindOrCreateRowByRestricts(MetadataStoreAccessor accessor, MetadataEntitySchema entite, object value)
        {
            log.d(() => string.Format("Call FindOrCreateRowByRestricts: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, [object]{2}"
                , "accessor", "entite", "value"));

            // 根据约束表达式查询行
            var _row = FindRowByRestricts(accessor, entite, value);
            // 未存在则创建新行
            if (_row < 0)
            {
                _row = CreateRowByRestricts(accessor, entite, value);
            }
            return _row;
        }

        /// <summary>
        /// 根据约束条件查询指定行
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="entite">元数据</param>
        /// <param name="value">数据</param>
        /// <returns></returns>
        protected virtual int FindRowByRestricts(MetadataStoreAccessor accessor, MetadataEntitySchema entite, object value)
        {
            // A row matches when its primary key (if $Id is a restrict) and every restrict field
            // equal the data element's values.
            log.d(() => string.Format("Call FindRowByRestricts: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, [object]{2}"
                , "accessor", "entite", "value"));

            // -1 means no row matched.
            int row = -1;
            // With no restricts, no row ever matches and every element gets a new row; because $Id
            // is removed from Restricts, $Id alone is not enough to match a row.
            if (entite.Restricts != null && entite.Restricts.Count > 0)
            {
                var count = accessor.Model.GetEntryRowCount(entite.Key);
                for (int i = 0; i < count; i++)
                {
                    bool equals = true;
                    // The element's $Id value is compared with the row's stored primary key before
                    // the other restricts are checked.
                    if (entite.PkId != null && entite.PkId.IsRestrict)
                    {
                        var v1 = entite.PkId.Property.GetValue(value, null);
                        var v2 = accessor.Model.GetEntryPKValue(entite.Key, i);
                        equals = ObjectEquals(v1, v2);
                    }

                    if (equals)
                    {
                        foreach (var item in entite.Restricts)
                        {
                            // Each restrict value is read back from the row in the same form (Id,
                            // code or value) in which it is written.
                            var v1 = item.Property.GetValue(value, null);
                            var v2 = TryGetItemValue(accessor, item.Key, i, item.Type);
                            equals = ObjectEquals(v1, v2);
                            if (!equals) { break; }
                        }
                    }
                    // The scan stops at the first matching row.
                    if (equals) { row = i; break; }
                }
            }

            return row;
        }

        /// <summary>
        /// Equality by string form, ignoring case. For example, 5 and "5" are equal, as are "ABC"
        /// and "abc"; two nulls are equal, and null against a value is not.
        /// </summary>
        private bool ObjectEquals(object v1, object v2)
        {
            if (v1 != null && v2 != null)
            {
                return string.Equals(v1.ToString(), v2.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            else if (v1 == null && v2 == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 创建行并赋值约束值
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="entite">元数据</param>
        /// <param name="value">数据</param>
        /// <returns></returns>
        protected virtual int CreateRowByRestricts(MetadataStoreAccessor accessor, MetadataEntitySchema entite, object value)
        {
            // Appends a row and writes only its restrict values; the remaining fields are written
            // afterwards by InvokeValueForRow.
            log.d(() => string.Format("Call CreateRowByRestricts: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, [object]{2}"
                , "accessor", "entite", "value"));

            accessor.Model.CreateNewEntryRow(entite.Key);
            // Assumes the new row is appended, so its index is the new count minus one.
            var row = accessor.Model.GetEntryRowCount(entite.Key) - 1;

            if (entite.Restricts != null && entite.Restricts.Count > 0)
            {
                // This is the only place restrict values are written; on a matched row they
                // already equal the data.
                foreach (var item in entite.Restricts)
                {
                    InvokeValueForProperty(accessor, item, row, value);
                }
            }

            return row;
        }

        /// <summary>
        /// Expands only generic enumerables, yielding their items. Arrays, strings and other
        /// objects are yielded as a single item.
        /// </summary>
        private IEnumerable<object> DataEnumerator(object data)
        {
            log.d(() => string.Format("Call DataEnumerator: [object]{0}", "data"));

            var type = data.GetType();
            if (type.GetInterfaces().Contains(typeof(IEnumerable)) && type.IsGenericType)
            {
                foreach (var item in (data as IEnumerable))
                {
                    yield return item;
                }
            }
            else { yield return data; }
        }

        /// <summary>
        /// 赋值给属性项
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="property">元数据项目</param>
        /// <param name="row">当前行</param>
        /// <param name="data">数据</param>
        private void InvokeValueForProperty(MetadataStoreAccessor accessor, MetadataPropertySchema property, int row, object data)
        {
            // Reads the field's value from the data object, substitutes the default when the value
            // is not effective, and writes the result.
            log.d(() => string.Format("Call InvokeValueForProperty: [MetadataStoreAccessor]{0}, [MetadataPropertySchema]{1}, {2}.Key={3}, {4}={5}, [object]{6}"
                , "accessor", "property", "property", property.Key, "row", row, "data"));

            // 获取属性的值
            var value = property.Property.GetValue(data, null);
            // 值效性验证
            if (!Util.IsEffectiveValue(value) && Util.IsEffectiveValue(property.Default))
            {
                // A default is only used when it is itself effective, and "@" keywords in it are
                // resolved at write time.
                value = ParseDefaultValue(accessor, property.Default);
            }
            // 值写入单据模型
            TrySetItemValue(accessor, property.Key, row, value, property.Type, property.Actions);
        }

        /// <summary>
        /// 解析默认值
        /// </summary>
        /// <param name="accessor"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        protected virtual object ParseDefaultValue(MetadataStoreAccessor accessor, object defaultValue)
        {
            // Resolves "@date" (today at midnight) and "@datetime" (the current time), ignoring
            // case. Other strings that start with "@", and all non-strings, are returned
            // unchanged.
            log.d(() => string.Format("Call ParseDefaultValue: [MetadataStoreAccessor]{0}, {1}={2}"
                , "accessor", "defaultValue", defaultValue));

            if (Util.IsString(defaultValue))
            {
                string sysdefault = Util.Cast<string>(defaultValue);
                if (sysdefault.StartsWith("@"))
                {
                    switch (sysdefault.ToLower())
                    {
                        case "@date": var now = DateTime.Now; defaultValue = new DateTime(now.Year, now.Month, now.Day); break;
                        case "@datetime": defaultValue = DateTime.Now; break;
                        default: break;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// 根据Op方法设置值
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="field">字段</param>
        /// <param name="value">值</param>
        /// <param name="row">当前数据行</param>
        /// <param name="type">操作方式</param>
        protected virtual void TrySetItemValue(MetadataStoreAccessor accessor, String field, int row, object value, OpValues type, OpActions action)
        {
            log.d(() => string.Format("Call TrySetItemValue: [MetadataStoreAccessor]{0}, {1}={2}, {3}={4}, {5}={6}, {7}={8}, {9}={10}"
                , "accessor", "field", field, "row", row, "value", value, "type", type, "action", action));

            // For Id fields, numeric values are cast to int and other non-null values are passed
            // as strings. A null Id value writes nothing.
            if (type == OpValues.Id)
            {
                if (Util.IsNumeric(value))
                {
                    accessor.TrySetValueById(field, Util.Cast<int>(value), row, action);
                }
                else if (value != null)
                {
                    accessor.TrySetValueById(field, value.ToString(), row, action);
                }
            }
            else if (type == OpValues.Number)
            {
                // For Number fields, null is passed on as an empty code rather than being skipped.
                if (value != null) { accessor.TrySetValueByCode(field, value.ToString(), row, action); }
                else { accessor.TrySetValueByCode(field, "", row, action); }
            }
            else if (type == OpValues.Value)
            {
                // Plain values, including null, are passed through unchanged. An OpValues member
                // not handled here writes nothing.
                accessor.TrySetValueByValue(field, value, row, action);
            }
        }

        /// <summary>
        /// Reads a row's field back in the given form so that FindRowByRestricts can compare it
        /// with data.
        /// </summary>
        protected virtual object TryGetItemValue(MetadataStoreAccessor accessor, String field, int row, OpValues type)
        {
            log.d(() => string.Format("Call TryGetItemValue: [MetadataStoreAccessor]{0}, {1}={2}, {3}={4}, {5}={6}"
                , "accessor", "field", field, "row", row, "type", type));

            // An unhandled type returns null, which ObjectEquals treats as equal only to a null
            // data value.
            object value = null;
            switch (type)
            {
                case OpValues.Id: value = accessor.TryGetValueForId(field, row); break;
                case OpValues.Number: value = accessor.TryGetValueForCode(field, row); break;
                case OpValues.Value: value = accessor.TryGetValueForValue(field, row); break;
            }

            log.d(() => string.Format("TryGetItemValue Result: {0}={1}, {2}={3}, {4}={5}"
                , "field", field, "row", row, "value", value));

            return value;
        }

        /// <summary>
        /// 根据行索引移除行
        /// </summary>
        /// <param name="accessor">存取对象</param>
        /// <param name="entite">元数据</param>
        /// <param name="indexs">有效数据行索引</param>
        protected virtual void RemoveRowByIndexs(MetadataStoreAccessor accessor, MetadataEntitySchema entite, List<int> indexs)
        {
            // Deletes every row of the entry whose original index is not in indexs.
            log.d(() => string.Format("Call RemoveRowByIndexs: [MetadataStoreAccessor]{0}, [MetadataEntitySchema]{1}, {2}={3}"
                , "accessor", "entite", "indexs", string.Join(",", indexs)));

            // row indexes the shrinking list, and row + removed maps it back to the original
            // index. For example, with 4 rows and indexs {0,2}, the row at original index 1 is
            // deleted at position 1, the row at original index 2 is kept at position 1, and the
            // row at original index 3 is deleted at position 2, leaving the original rows 0 and 2.
            var row = 0;
            var removed = 0;
            var count = accessor.Model.GetEntryRowCount(entite.Key);
            while (row < count)
            {
                if (!indexs.Contains(row + removed))
                {
                    accessor.Model.DeleteEntryRow(entite.Key, row);
                    removed++;
                    count--;
                }
                else { row++; }
            }
        }

        #endregion Invoke Methods

        #region Parser

        /// <summary>
        /// 数据解析方法
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="formId">主键</param>
        /// <returns></returns>
        internal static MetadataSchema MetadataSchemaParser(Context context, Type type, string formId = "", string objectId = "")
        {
            // Builds the schema tree for a data type. The root is always the "FBillHead" entity,
            // and nested entities are parsed recursively.
            logc.d(() => string.Format("Call MetadataSchemaParser: [Context]context, type={0}, {1}={2}, {3}={4}"
                , type.FullName, "formId", formId, "objectId", objectId));

            // 元数据最外层定义
            var schema = new MetadataSchema()
            {
                Key = "FBillHead",
                IsRemoveNotExist = false,
                IsEnumerator = false,
                Prototype = type,
            };

            // 获取当前类型的元数据属性
            var cType = typeof(MetadataAttribute);
            // Inherited attributes are included. With several MetadataAttribute instances, later
            // non-blank values overwrite earlier ones.
            var metas = type.GetCustomAttributes(cType, true).Cast<MetadataAttribute>().ToList();
            // 遍历元数据属性定义
            if (metas != null && metas.Count > 0)
            {
                foreach (var m in metas)
                {
                    if (!string.IsNullOrWhiteSpace(m.FormId)) { schema.FormId = m.FormId; }
                    if (!string.IsNullOrWhiteSpace(m.ObjectId)) { schema.ObjectId = m.ObjectId; }
                    if (m.Handler != null) { schema.Handler = m.Handler; }
                }
            }

            // Explicit arguments take priority over the attribute values.
            if (!string.IsNullOrWhiteSpace(formId)) { schema.FormId = formId; }
            if (!string.IsNullOrWhiteSpace(objectId)) { schema.ObjectId = objectId; }

            // 解析属性Schema
            ParsePropertySchema(context, schema);

            return schema;
        }

        /// <summary>
        /// 解析属性Schema
        /// </summary>
        /// <param name="type"></param>
        private static void ParsePropertySchema(Context context, MetadataEntitySchema entite)
        {
            // Scans the public properties of the entity's element type.
            foreach (var property in entite.Prototype.GetProperties())
            {
                var entites = property.GetCustomAttributes(typeof(MetadataEntityAttribute), true).Cast<MetadataEntityAttribute>().ToList();
                var propertys = property.GetCustomAttributes(typeof(MetadataPropertyAttribute), true).Cast<MetadataPropertyAttribute>().ToList();
                // A property that carries both an entity attribute and a property attribute is
                // skipped entirely.
                if (!(entites != null && entites.Count > 0) || !(propertys != null && propertys.Count > 0))
                {
                    // 处理实体类
                    if (entites != null && entites.Count > 0)
                    {
                        // With several entity attributes, the last one decides IsClear and
                        // IsRemoveNotExist, and the last non-blank Key wins.
                        var schema = new MetadataEntitySchema();
                        foreach (var meta in entites)
                        {
                            if (!string.IsNullOrWhiteSpace(meta.Key)) { schema.Key = meta.Key; }
                            schema.IsClear = meta.IsClear;
                            schema.IsRemoveNotExist = meta.IsRemoveNotExist;
                        }
                        // The key falls back to the property name.
                        if (string.IsNullOrWhiteSpace(schema.Key)) { schema.Key = property.Name; }
                        schema.Property = property;
                        
                        var propertyType = property.PropertyType;
                        schema.IsEnumerator = propertyType.GetInterfaces().Contains(typeof(IEnumerable)) && propertyType.IsGenericType;
                        // Collection properties are parsed against their element type, which is
                        // what each DataEnumerator item will be.
                        schema.Prototype = schema.IsEnumerator ? propertyType.GetGenericArguments().FirstOrDefault() : propertyType;

                        entite.Properties.Add(schema);
                        // Recurses into the child type, which also runs ParseFormSchema for the
                        // child, so a child "$Id" becomes that entry's PkId.
                        ParsePropertySchema(context, schema);
                    }
                    // 处理属性
                    if (propertys != null && propertys.Count > 0)
                    {
                        // With several property attributes, the last one decides how the value is
                        // written, whether it is a restrict and its default.
                        var schema = new MetadataPropertySchema();
                        foreach (var meta in propertys)
                        {
                            if (!string.IsNullOrWhiteSpace(meta.Key)) { schema.Key = meta.Key; }
                            schema.Actions = meta.Actions;
                            schema.Type = meta.Type;
                            schema.IsRestrict = meta.Restrict;
                            schema.Default = meta.Default;
                        }
                        if (string.IsNullOrWhiteSpace(schema.Key)) { schema.Key = property.Name; }
                        // Prototype is set to the containing entity's type, the type Property is
                        // read from.
                        schema.Prototype = entite.Prototype;
                        schema.Property = property;

                        if (!string.IsNullOrWhiteSpace(schema.Key))
                        {
                            // Restrict properties go to Restricts for row matching; all others go
                            // to Properties.
                            if (schema.IsRestrict) { entite.Restricts.Add(schema); }
                            else { entite.Properties.Add(schema); }
                        }
                    }
                }
            }
            // 解析表单数据
            ParseFormSchema(context, entite);
        }

        /// <summary>
        /// 根据标准提取部分标准属性及处理
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entite"></param>
        private static void ParseFormSchema(Context context, MetadataEntitySchema schema)
        {
            // 提前Id属性
            schema.PkId = TryGetAndRemoveField(schema, "$Id");
            // 处理表单@编码属性定义
            if (schema is MetadataSchema)
            {
                // Only the root gets its bill-number, org and bill-type fields taken from the form
                // metadata, which needs a FormId to load.
                var o = schema as MetadataSchema;

                Kingdee.BOS.Core.Metadata.FormMetadata formMeta = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(context, o.FormId);
                Kingdee.BOS.Core.Metadata.FieldElement.Field field = formMeta.BusinessInfo.GetBillNoField();
                // The bill-number field is taken out of Restricts or Properties and then appended
                // to Properties, so it is still written as a normal field but no longer used for
                // row matching.
                if (field != null) { o.PkCode = TryGetAndRemoveField(o, field.Key); }
                if (o.PkCode != null) o.Properties.Add(o.PkCode);

                // 提前OrgId
                field = formMeta.BusinessInfo.MainOrgField;
                // The org and bill-type fields are removed and not added back, so they only steer
                // bill creation and are not written as fields.
                if (field != null) { o.PkOrgId = TryGetAndRemoveField(o, field.Key); }
                field = formMeta.BusinessInfo.GetBillTypeField();
                if (field != null) { o.PkObjId = TryGetAndRemoveField(o, field.Key); }
            }
        }

        /// <summary>
        /// Searches Restricts first, then Properties, matching key without regard to case, and
        /// returns the first match or null.
        /// </summary>
        private static MetadataPropertySchema TryGetAndRemoveField(MetadataEntitySchema schema, string key, bool remove = true)
        {
            // 处理单据编码属性定义
            var field = schema.Restricts.FirstOrDefault(x => x != null && string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            // Removal is on by default, and every call shown uses the default.
            if (field != null) { if (remove) { schema.Restricts.Remove(field); } return field; }
            field = Util.Cast<MetadataPropertySchema>(schema.Properties.FirstOrDefault(x => x != null && string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)));
            if (field != null) { if (remove) { schema.Properties.Remove(field); } return field; }
            return null;
        }
        #endregion Parser
    }
}
