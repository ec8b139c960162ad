// Stand-in for the Kingdee K3 Cloud host: bills and base data in the tables their metadata names.
// Head rows by the form's key; entry rows by the head key (FSEQ where the table has it); multi-language texts in
// <table>_L (FPKID, key, FLOCALEID, columns); FDOCUMENTSTATUS Z/A/B/C/D where the head table has it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    public static class BusinessDataServiceHelper
    {
        private const string STATUS = "FDOCUMENTSTATUS";

        public static DynamicObject[] Load(Context ctx, object[] pkIds, DynamicObjectType type)
        {
            var info = (BusinessInfo)type.Metadata;
            return pkIds.Select(p => Load(ctx, info, p, 0)).Where(p => p != null).ToArray();
        }

        public static DynamicObject LoadSingle(Context ctx, object pkId, DynamicObjectType type)
        {
            return Load(ctx, new[] { pkId }, type).FirstOrDefault();
        }

        private static List<SqlParam> P(object value) => new List<SqlParam> { new SqlParam("@pk", KDDbType.Object, value) };

        private static DynamicObjectCollection Rows(Context ctx, string sql, object value)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, P(value).ToArray());
        }

        internal static DynamicObject Load(Context ctx, BusinessInfo info, object pk, int depth)
        {
            if (pk == null || pk is DBNull || string.IsNullOrWhiteSpace(pk.ToString()) || pk.ToString() == "0") return null;
            var form = info.GetForm();
            var head = Rows(ctx, string.Format("SELECT * FROM {0} WHERE {1} = @pk", info.Head.TableName, form.PkFieldName), pk).FirstOrDefault();
            if (head == null) return null;
            var data = new DynamicObject(info.GetDynamicObjectType()) { ["Id"] = head[form.PkFieldName] };
            Fill(ctx, info.Head, data, head, depth);
            foreach (var sub in info.Entrys.OfType<SubHeadEntity>())
            {
                var row = Rows(ctx, string.Format("SELECT * FROM {0} WHERE {1} = @pk", sub.TableName, form.PkFieldName), pk).FirstOrDefault();
                if (row != null) Fill(ctx, sub, data, row, depth);
            }
            foreach (var entry in info.Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity)))
            {
                LoadEntries(ctx, info, entry, data, form.PkFieldName, pk, depth);
            }
            return data;
        }

        private static void LoadEntries(Context ctx, BusinessInfo info, Entity entity, DynamicObject owner, string foreignKey, object id, int depth)
        {
            var order = DBServiceHelper.IsExistTableField(ctx, entity.TableName, "FSEQ") ? "FSEQ" : entity.EntryPkFieldName;
            var rows = (DynamicObjectCollection)owner[entity.EntryName];
            foreach (var row in Rows(ctx, string.Format("SELECT * FROM {0} WHERE {1} = @pk ORDER BY {2}", entity.TableName, foreignKey, order), id))
            {
                var item = new DynamicObject(entity.DynamicObjectType) { ["Id"] = row[entity.EntryPkFieldName], ["Seq"] = rows.Count + 1 };
                Fill(ctx, entity, item, row, depth);
                rows.Add(item);
                foreach (var sub in info.Entrys.OfType<SubEntryEntity>().Where(p => p.ParentEntity == entity))
                {
                    LoadEntries(ctx, info, sub, item, entity.EntryPkFieldName, item["Id"], depth);
                }
            }
        }

        private static void Fill(Context ctx, Entity entity, DynamicObject data, DynamicObject row, int depth)
        {
            foreach (var field in entity.Fields)
            {
                if (field is MultiLangTextField)
                {
                    data[field.PropertyName] = Text(ctx, entity, field, row[entity.EntryPkFieldName]);
                    continue;
                }
                var raw = row.DynamicObjectType.Properties.Contains(field.FieldName) ? row[field.FieldName] : null;
                var lookUp = field as BaseDataField;
                if (lookUp != null)
                {
                    data[field.PropertyName + "_Id"] = raw;
                    data[field.PropertyName] = depth < 2 ? Load(ctx, lookUp.LookUpInfo, raw, depth + 1) : null;
                }
                else
                {
                    data[field.PropertyName] = ToValue(field, raw);
                }
            }
        }

        private static LocaleValue Text(Context ctx, Entity entity, Field field, object id)
        {
            var value = new LocaleValue();
            if (!DBServiceHelper.IsExistTable(ctx, entity.TableName + "_L")) return value;
            foreach (var row in Rows(ctx, string.Format("SELECT FLOCALEID, {0} FROM {1}_L WHERE {2} = @pk", field.FieldName, entity.TableName, entity.EntryPkFieldName), id))
            {
                value[Convert.ToInt32(row["FLOCALEID"])] = Convert.ToString(row[field.FieldName]);
            }
            return value;
        }

        internal static object ToValue(Field field, object raw)
        {
            if (raw == null || raw is DBNull) return null;
            if (field is MultiLangTextField) return raw is LocaleValue ? raw : new LocaleValue { [2052] = Convert.ToString(raw) };
            var type = field.DynamicProperty?.PropertyType ?? typeof(string);
            if (type == typeof(decimal)) return Convert.ToDecimal(raw);
            if (type == typeof(long)) return Convert.ToInt64(raw);
            if (type == typeof(DateTime)) return Convert.ToDateTime(raw);
            return Convert.ToString(raw);
        }

        internal static bool IsEmpty(object value)
        {
            if (value == null || value is DBNull) return true;
            if (value is string) return string.IsNullOrWhiteSpace((string)value);
            if (value is LocaleValue) return ((LocaleValue)value).Values.All(string.IsNullOrWhiteSpace);
            if (value is decimal || value is long || value is int) return Convert.ToDecimal(value) == 0;
            return false;
        }

        #region 保存

        public static IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject data, OperateOption option = null)
        {
            return Save(ctx, info, new[] { data }, option);
        }

        /// <summary>
        /// The option is ignored in this stub, unlike the platform, which applies it to the save.
        /// No operation plug-ins or coding rules run either, so a bill number left empty is saved
        /// empty.
        /// </summary>
        public static IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] data, OperateOption option = null)
        {
            return Write(ctx, info, data, "A");
        }

        public static IOperationResult Draft(Context ctx, BusinessInfo info, DynamicObject data, OperateOption option = null)
        {
            return Draft(ctx, info, new[] { data }, option);
        }

        /// <summary>暂存：不校验必填。</summary>
        public static IOperationResult Draft(Context ctx, BusinessInfo info, DynamicObject[] data, OperateOption option = null)
        {
            return Write(ctx, info, data, "Z");
        }

        private static IOperationResult Write(Context ctx, BusinessInfo info, DynamicObject[] data, string status)
        {
            var result = new OperationResult();
            if (status != "Z")
            {
                foreach (var item in data) Validate(info, item, result);
                if (result.ValidationErrors.Count > 0)
                {
                    result.IsSuccess = false;
                    return result;
                }
            }
            using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                foreach (var item in data)
                {
                    WriteBill(ctx, info, item, status);
                    var billNo = info.GetBillNoField();
                    result.OperateResult.Add(new OperateResult
                    {
                        PKValue = item["Id"], SuccessStatus = true, Number = billNo == null ? null : Convert.ToString(item[billNo.PropertyName]),
                        Message = "保存成功",
                    });
                }
                scope.Complete();
            }
            result.SuccessDataEnity = data;
            return result;
        }

        /// <summary>必填字段：单据头与每一行单据体。</summary>
        private static void Validate(BusinessInfo info, DynamicObject data, OperationResult result)
        {
            foreach (var entity in info.Entrys)
            {
                var rows = entity is EntryEntity ? Entries(info, entity, data) : new List<DynamicObject> { data };
                foreach (var row in rows)
                {
                    foreach (var field in entity.Fields.Where(p => p.MustInput && IsEmpty(row[p.PropertyName])))
                    {
                        var at = entity is EntryEntity ? string.Format("第{0}行", rows.IndexOf(row) + 1) : "";
                        result.ValidationErrors.Add(new ValidationErrorInfo { BillPKID = data["Id"], Message = string.Format("{0}字段“{1}”是必填项！", at, field.Name) });
                    }
                }
            }
        }

        private static List<DynamicObject> Entries(BusinessInfo info, Entity entity, DynamicObject data)
        {
            var sub = entity as SubEntryEntity;
            if (sub == null) return ((DynamicObjectCollection)data[entity.EntryName]).ToList();
            return Entries(info, sub.ParentEntity, data).SelectMany(p => (DynamicObjectCollection)p[entity.EntryName]).ToList();
        }

        private static void WriteBill(Context ctx, BusinessInfo info, DynamicObject data, string status)
        {
            var form = info.GetForm();
            var isNew = IsEmpty(data["Id"]);
            if (isNew) data["Id"] = DBServiceHelper.GetSequenceInt64(ctx, info.Head.TableName, 1).First();
            var pk = data["Id"];
            // 新单取操作的状态，暂存的单据保存后为创建，其余保持库中的状态。
            var current = isNew ? null : DBUtils.ExecuteScalar<string>(ctx,
                string.Format("SELECT {0} FROM {1} WHERE {2} = @pk", STATUS, info.Head.TableName, form.PkFieldName), null, P(pk).ToArray());
            var next = IsEmpty(current) || (status == "A" && current == "Z") ? status : current;
            var statusField = info.Head.Fields.FirstOrDefault(p => string.Equals(p.FieldName, STATUS, StringComparison.OrdinalIgnoreCase));
            if (statusField != null) data[statusField.PropertyName] = next;
            foreach (var entity in info.Entrys.Where(p => p is HeadEntity || p is SubHeadEntity))
            {
                var values = Values(entity, data);
                values[form.PkFieldName] = pk;
                if (entity is HeadEntity) values[STATUS] = next;
                if (!isNew) DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1} = @pk", entity.TableName, form.PkFieldName), P(pk));
                Insert(ctx, entity.TableName, values);
                WriteTexts(ctx, entity, data, pk);
            }
            foreach (var entity in info.Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity)))
            {
                WriteEntries(ctx, info, entity, data, form.PkFieldName, pk);
            }
        }

        private static void WriteEntries(Context ctx, BusinessInfo info, Entity entity, DynamicObject owner, string foreignKey, object id)
        {
            var subs = info.Entrys.OfType<SubEntryEntity>().Where(p => p.ParentEntity == entity).ToList();
            foreach (var sub in subs)
            {
                DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1} IN (SELECT {2} FROM {3} WHERE {4} = @pk)",
                    sub.TableName, entity.EntryPkFieldName, entity.EntryPkFieldName, entity.TableName, foreignKey), P(id));
            }
            DeleteTexts(ctx, entity, string.Format("IN (SELECT {0} FROM {1} WHERE {2} = @pk)", entity.EntryPkFieldName, entity.TableName, foreignKey), id);
            DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1} = @pk", entity.TableName, foreignKey), P(id));
            var seq = DBServiceHelper.IsExistTableField(ctx, entity.TableName, "FSEQ");
            var rows = (DynamicObjectCollection)owner[entity.EntryName];
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (IsEmpty(row["Id"])) row["Id"] = DBServiceHelper.GetSequenceInt64(ctx, entity.TableName, 1).First();
                row["Seq"] = i + 1;
                var values = Values(entity, row);
                values[entity.EntryPkFieldName] = row["Id"];
                values[foreignKey] = id;
                if (seq) values["FSEQ"] = i + 1;
                Insert(ctx, entity.TableName, values);
                WriteTexts(ctx, entity, row, row["Id"]);
                foreach (var sub in subs) WriteEntries(ctx, info, sub, row, entity.EntryPkFieldName, row["Id"]);
            }
        }

        /// <summary>实体的列值：基础资料取内码，多语言文本另存。</summary>
        private static Dictionary<string, object> Values(Entity entity, DynamicObject data)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in entity.Fields.Where(p => !(p is MultiLangTextField)))
            {
                if (field is BaseDataField)
                {
                    var refData = data[field.PropertyName] as DynamicObject;
                    values[field.FieldName] = refData != null ? refData["Id"] : data[field.PropertyName + "_Id"];
                }
                else
                {
                    values[field.FieldName] = data[field.PropertyName];
                }
            }
            return values;
        }

        private static void WriteTexts(Context ctx, Entity entity, DynamicObject data, object id)
        {
            var fields = entity.Fields.OfType<MultiLangTextField>().ToList();
            if (fields.Count == 0) return;
            DeleteTexts(ctx, entity, "= @pk", id);
            var texts = fields.Select(p => data[p.PropertyName] as LocaleValue ?? new LocaleValue()).ToList();
            foreach (var lcid in texts.SelectMany(p => p.Keys).Distinct())
            {
                var values = new Dictionary<string, object> { { "FPKID", Guid.NewGuid().ToString() }, { entity.EntryPkFieldName, id }, { "FLOCALEID", lcid } };
                for (int i = 0; i < fields.Count; i++) values[fields[i].FieldName] = texts[i].ContainsKey(lcid) ? texts[i][lcid] : null;
                Insert(ctx, entity.TableName + "_L", values);
            }
        }

        private static void DeleteTexts(Context ctx, Entity entity, string condition, object id)
        {
            if (entity.Fields.OfType<MultiLangTextField>().Any())
            {
                DBUtils.Execute(ctx, string.Format("DELETE FROM {0}_L WHERE {1} {2}", entity.TableName, entity.EntryPkFieldName, condition), P(id));
            }
        }

        internal static void Insert(Context ctx, string table, Dictionary<string, object> values)
        {
            var keys = values.Keys.ToList();
            DBUtils.Execute(ctx, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", keys), string.Join(", ", keys.Select((k, i) => "@v" + i))),
                keys.Select((k, i) => new SqlParam("@v" + i, KDDbType.Object, values[k])).ToList());
        }

        #endregion

        #region 提交、审核、反审核、删除

        /// <summary>
        /// The operation name and option are both ignored in this stub, whereas the platform runs
        /// the named operation with those options.
        /// </summary>
        public static IOperationResult Submit(Context ctx, BusinessInfo info, object[] pkIds, string operation, OperateOption option = null)
        {
            return Status(ctx, info, pkIds, "提交", "B", "Z", "A", "D");
        }

        public static IOperationResult Audit(Context ctx, BusinessInfo info, object[] pkIds, OperateOption option = null)
        {
            return Status(ctx, info, pkIds, "审核", "C", "B");
        }

        public static IOperationResult UnAudit(Context ctx, BusinessInfo info, object[] pkIds, OperateOption option = null)
        {
            return Status(ctx, info, pkIds, "反审核", "D", "C");
        }

        /// <summary>只改 FDOCUMENTSTATUS：当前状态在允许的状态中才成功。</summary>
        private static IOperationResult Status(Context ctx, BusinessInfo info, object[] pkIds, string operation, string target, params string[] from)
        {
            var result = new OperationResult();
            var table = info.Head.TableName;
            var pkName = info.GetForm().PkFieldName;
            foreach (var pk in pkIds)
            {
                var current = DBUtils.ExecuteScalar<string>(ctx, string.Format("SELECT {0} FROM {1} WHERE {2} = @pk", STATUS, table, pkName), null, P(pk).ToArray());
                if (current == null || !from.Contains(current))
                {
                    result.ValidationErrors.Add(new ValidationErrorInfo { BillPKID = pk, Message = current == null ? string.Format("单据 {0} 不存在！", pk) : string.Format("单据状态不允许{0}！", operation) });
                    continue;
                }
                DBUtils.Execute(ctx, string.Format("UPDATE {0} SET {1} = '{2}' WHERE {3} = @pk", table, STATUS, target, pkName), P(pk));
                result.OperateResult.Add(new OperateResult { PKValue = pk, SuccessStatus = true, Message = operation + "成功" });
            }
            result.IsSuccess = result.ValidationErrors.Count == 0;
            result.SuccessDataEnity = Load(ctx, result.OperateResult.Select(p => p.PKValue).ToArray(), info.GetDynamicObjectType());
            return result;
        }

        /// <summary>
        /// The option is ignored here too, unlike the platform's delete, which applies it.
        /// </summary>
        public static IOperationResult Delete(Context ctx, BusinessInfo info, object[] pkIds, OperateOption option = null)
        {
            var result = new OperationResult();
            var form = info.GetForm();
            foreach (var pk in pkIds)
            {
                var data = Load(ctx, info, pk, 2);
                var status = DBServiceHelper.IsExistTableField(ctx, info.Head.TableName, STATUS)
                    ? DBUtils.ExecuteScalar<string>(ctx, string.Format("SELECT {0} FROM {1} WHERE {2} = @pk", STATUS, info.Head.TableName, form.PkFieldName), null, P(pk).ToArray()) : "A";
                if (data == null || status == "B" || status == "C")
                {
                    result.ValidationErrors.Add(new ValidationErrorInfo { BillPKID = pk, Message = data == null ? string.Format("单据 {0} 不存在！", pk) : "已提交或已审核的单据不能删除！" });
                    continue;
                }
                using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                {
                    foreach (var entity in info.Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity)))
                    {
                        ((DynamicObjectCollection)data[entity.EntryName]).Clear();
                        WriteEntries(ctx, info, entity, data, form.PkFieldName, pk);
                    }
                    foreach (var entity in info.Entrys.Where(p => p is HeadEntity || p is SubHeadEntity))
                    {
                        DeleteTexts(ctx, entity, "= @pk", pk);
                        DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1} = @pk", entity.TableName, form.PkFieldName), P(pk));
                    }
                    scope.Complete();
                }
                result.OperateResult.Add(new OperateResult { PKValue = pk, SuccessStatus = true, Message = "删除成功" });
            }
            result.IsSuccess = result.ValidationErrors.Count == 0;
            return result;
        }

        #endregion
    }

    /// <summary>按表单查询：选择字段标识（或主键名），条件与排序写列名；只连接所选字段所在的单据体。</summary>
    public static class QueryServiceHelper
    {
        /// <summary>
        /// Filter and order text enter the SQL exactly as given, while the platform's query builder
        /// reads field keys in them and translates those to columns.
        /// </summary>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null)
        {
            var info = MetaDataServiceHelper.GetFormMetaData(ctx, para.FormId).BusinessInfo;
            var form = info.GetForm();
            var tables = new List<Entity> { info.Head };
            var columns = new List<string>();
            foreach (var item in para.SelectItems)
            {
                var field = info.GetField(item.Key);
                if (field == null)
                {
                    columns.Add(string.Format("{0}.{1} AS {1}", info.Head.TableName, item.Key));
                    continue;
                }
                if (!tables.Contains(field.Entity)) tables.Add(field.Entity);
                columns.Add(string.Format("{0}.{1} AS {2}", field.Entity.TableName, field.FieldName, item.Key));
            }
            var sql = "SELECT " + string.Join(", ", columns) + " FROM " + info.Head.TableName;
            foreach (var entity in tables.Skip(1))
            {
                var key = entity is SubEntryEntity ? ((SubEntryEntity)entity).ParentEntity.EntryPkFieldName : form.PkFieldName;
                var parent = entity is SubEntryEntity ? ((SubEntryEntity)entity).ParentEntity.TableName : info.Head.TableName;
                sql += string.Format(" LEFT JOIN {0} ON {0}.{1} = {2}.{1}", entity.TableName, key, parent);
            }
            if (!string.IsNullOrWhiteSpace(para.FilterClauseWihtKey)) sql += " WHERE " + para.FilterClauseWihtKey;
            if (!string.IsNullOrWhiteSpace(para.OrderByClauseWihtKey)) sql += " ORDER BY " + para.OrderByClauseWihtKey;
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, (paramList ?? new List<SqlParam>()).ToArray());
        }
    }
}
