/*
 * Adds extension helpers over the platform's data entities and SQL parameter lists. The helpers
 * read a typed property, build SqlParam lists with a KDDbType taken from a CLR type, and turn
 * DynamicObjects and their collections into nested dictionaries and lists. They also deep-copy
 * entities and collections through mutually recursive Clone overloads, and log an operation
 * result. The kv and kvs methods call each other to walk nested entities and entry collections.
 * _TYPE_MAP is the shared lookup for every parameter helper that derives a type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq; 
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using kd = Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    public static class KUtil
    {
        /// <summary>
        /// Maps each CLR type and its nullable form to the KDDbType used for a parameter. For
        /// example, char maps to String. Types outside the map, such as Guid, are handled by each
        /// caller's own fallback.
        /// </summary>
        private static readonly Dictionary<Type, kd.KDDbType> _TYPE_MAP = new Dictionary<Type, kd.KDDbType>
        { 
            { typeof(sbyte), kd.KDDbType.SByte },
            { typeof(sbyte?), kd.KDDbType.SByte },
            { typeof(byte), kd.KDDbType.Byte },
            { typeof(byte?), kd.KDDbType.Byte },
            { typeof(Int16), kd.KDDbType.Int16 },
            { typeof(Int16?), kd.KDDbType.Int16 },
            { typeof(UInt16), kd.KDDbType.UInt16 },
            { typeof(UInt16?), kd.KDDbType.UInt16 },
            { typeof(Int32), kd.KDDbType.Int32 },
            { typeof(Int32?), kd.KDDbType.Int32 },
            { typeof(UInt32), kd.KDDbType.UInt32 },
            { typeof(UInt32?), kd.KDDbType.UInt32 },
            { typeof(long), kd.KDDbType.Int64 },
            { typeof(long?), kd.KDDbType.Int64 },
            { typeof(ulong), kd.KDDbType.UInt64 },
            { typeof(ulong?), kd.KDDbType.UInt64 },
            { typeof(float), kd.KDDbType.Single },
            { typeof(float?), kd.KDDbType.Single },
            { typeof(double), kd.KDDbType.Double },
            { typeof(double?), kd.KDDbType.Double },
            { typeof(decimal), kd.KDDbType.Decimal },
            { typeof(decimal?), kd.KDDbType.Decimal },
            { typeof(char), kd.KDDbType.String },
            { typeof(char?), kd.KDDbType.String },
            { typeof(string), kd.KDDbType.String },
            { typeof(bool), kd.KDDbType.Boolean },
            { typeof(bool?), kd.KDDbType.Boolean },
            { typeof(DateTime), kd.KDDbType.DateTime },
            { typeof(DateTime?), kd.KDDbType.DateTime },
            { typeof(DateTimeOffset), kd.KDDbType.DateTimeOffset },
            { typeof(DateTimeOffset?), kd.KDDbType.DateTimeOffset },
        };

        #region DynamicObject

        /// <summary>
        /// Reads the property through the entity indexer and hands the raw value to
        /// TypeConvert.Converter&lt;T&gt;, so conversion rules and failures are those of that
        /// converter.
        /// </summary>
        public static T Get<T>(this kd.Orm.DataEntity.DynamicObject data, string propertyName)
        {
            return Internal.TypeConvert.Converter<T>(data[propertyName]);
        }

        #endregion

        #region List<SqlParam>

        #region List<SqlParam>.Add

        /// <summary>
        /// Appends a parameter without checking for an existing name, so calling it twice with the
        /// same name gives two entries.
        /// </summary>
        public static void Add<T>(this List<kd.SqlParam> parms, string name, object value)
        {
            kd.KDDbType type = kd.KDDbType.String;
            // TryGetValue writes default(KDDbType) to its out argument on a miss, so String is set
            // again here. For example, typeof(Guid) ends as String.
            if (!_TYPE_MAP.TryGetValue(typeof(T), out type)) type = kd.KDDbType.String;
            // A null value becomes DBNull.Value without conversion. Any other value is converted
            // to T and boxed, so Add<int>(…, "5") stores the int 5.
            object val = null != value ? (object)Internal.TypeConvert.Converter<T>(value) : DBNull.Value;
            parms.Add(new kd.SqlParam(name, type, val));
        }

        /// <summary>
        /// The cast keeps the enum's underlying number, so the parameter gets the KDDbType member
        /// with the same numeric value as the DbType. The value itself is passed unconverted.
        /// </summary>
        public static void Add(this List<kd.SqlParam> parms, string name, object value, DbType type)
        {
            kd.KDDbType DbType = (kd.KDDbType)type;
            object val = (null != value ? value : DBNull.Value);
            parms.Add(new kd.SqlParam(name, DbType, val));
        }

        public static void Add(this List<kd.SqlParam> parms, string name, object value, kd.KDDbType type)
        {
            object val = (null != value ? value : DBNull.Value);
            parms.Add(new kd.SqlParam(name, type, val));
        }

        /// <summary>
        /// The type comes from the given Type rather than from a generic argument, with the same
        /// String fallback. The value is not converted to that type.
        /// </summary>
        public static void Add(this List<kd.SqlParam> parms, string name, object value, Type type)
        {
            kd.KDDbType DbType = kd.KDDbType.String;
            if (!_TYPE_MAP.TryGetValue(type, out DbType)) DbType = kd.KDDbType.String;
            object val = (null != value ? value : DBNull.Value);
            parms.Add(new kd.SqlParam(name, DbType, val));
        }

        /// <summary>
        /// The type is inferred from the value's runtime type. A null value gives AnsiString with
        /// DBNull.Value.
        /// </summary>
        public static void Add(this List<kd.SqlParam> parms, string name, object value)
        {
            kd.KDDbType type = kd.KDDbType.AnsiString;
            object val = DBNull.Value;
            if (null != value)
            {
                val = value;
                // A boxed nullable reports its underlying type from GetType, so only the
                // non-nullable entries of the map can match here.
                _TYPE_MAP.TryGetValue(value.GetType(), out type);
            }
            parms.Add(new kd.SqlParam(name, type, val));
        }

        #endregion

        #region List<SqlParam>.TryAdd

        /// <summary>
        /// Adds the parameter only when no entry has exactly the same name, compared
        /// case-sensitively. It returns false and leaves the list unchanged on a duplicate.
        /// </summary>
        public static bool TryAdd<T>(this List<kd.SqlParam> parms, string name, object value)
        {
            kd.KDDbType type = kd.KDDbType.AnsiString;
            _TYPE_MAP.TryGetValue(typeof(T), out type);

            // Conversion runs before the duplicate check, so a value that fails to convert throws
            // even when the name already exists. A null value is not replaced by DBNull here.
            T val = Internal.TypeConvert.Converter<T>(value);

            var ret = parms.FirstOrDefault(p => p.Name == name);
            if (null != ret)
            {
                return false;
            }
            parms.Add(new kd.SqlParam(name, type, val));
            return true;
        }

        #endregion

        #endregion

        #region DynamicObject

        #region DynamicObject.ToMap

        /// <summary>
        /// Converts an entity into a dictionary keyed by property name. Nested entities recurse
        /// into kv, entry collections go through kvs, and other values are stored as they are. A
        /// null entity, including a null nested reference, yields null.
        /// </summary>
        public static Dictionary<string, object> kv(this kd.Orm.DataEntity.DynamicObject data)
        {
            if (null == data) return null;
            var map = new Dictionary<string, object>();
            foreach (kd.Orm.Metadata.DataEntity.DynamicProperty property in data.DynamicObjectType.Properties)
            {
                if (property.PropertyType == typeof(kd.Orm.DataEntity.DynamicObject))
                {
                    map[property.Name] = kv(data[property.Name] as kd.Orm.DataEntity.DynamicObject);
                }
                else if (property.PropertyType == typeof(kd.Orm.DataEntity.DynamicObjectCollection))//子单据体
                {
                    map[property.Name] = kvs(data[property.Name] as kd.Orm.DataEntity.DynamicObjectCollection);
                }
                else
                {
                    map[property.Name] = data[property.Name];
                }
            }
            return map;
        }

         

        /// <summary>
        /// Copies only the listed properties under new keys. Both lists are comma-separated and
        /// trimmed, and they are paired by position. For example, src "FNumber, FName" with tar
        /// "code,name" gives map["code"] = data["FNumber"] and map["name"] = data["FName"].
        /// </summary>
        public static Dictionary<string, object> kv(this kd.Orm.DataEntity.DynamicObject data, string src ,string tar)
        {
            if (null == data) return null;
            var map = new Dictionary<string, object>();

            List<string> srcs = src.Split(',').Select(p => p.Trim()).ToList();
            List<string> tars = tar.Split(',').Select(p => p.Trim()).ToList();

            foreach(var s in srcs)
            {
                // A source name that gives no property from the lookup is skipped and produces no
                // key.
                var p = data.DynamicObjectType.Properties[s];
                if(null != p)
                {
                    // IndexOf returns the first position, so a repeated source name always takes
                    // the target at its first position. tar needs at least as many entries as src,
                    // or this index throws ArgumentOutOfRangeException.
                    var n = tars[srcs.IndexOf(s)];

                    if (p.PropertyType == typeof(kd.Orm.DataEntity.DynamicObject)) 
                    {
                        map[n] = kv(data[s] as kd.Orm.DataEntity.DynamicObject);
                    } 
                    else if (p.PropertyType == typeof(kd.Orm.DataEntity.DynamicObjectCollection)) //子单据体
                    {
                        map[n] = kvs(data[s] as kd.Orm.DataEntity.DynamicObjectCollection);
                    } 
                    else 
                    {
                        map[n] = data[s];
                    }                    
                }
            }
            return map;
        }

        #endregion

        #region DynamicObject.Clone

        /// <summary>
        /// Makes a deep copy with the same DynamicObjectType, cloning property by property. The
        /// branch order matters: entity and collection types are tested before the ICloneable
        /// check, so they never take that path.
        /// </summary>
        public static kd.Orm.DataEntity.DynamicObject Clone(this kd.Orm.DataEntity.DynamicObject data)
        {
            if (null == data) return null;
            var nData = new kd.Orm.DataEntity.DynamicObject(data.DynamicObjectType);
            foreach (kd.Orm.Metadata.DataEntity.DynamicProperty prop in data.DynamicObjectType.Properties)
            {
                if (prop.PropertyType == typeof(kd.Orm.DataEntity.DynamicObject)) //单据头，单据体子，基础资料
                {
                    // Nested entities are cloned recursively, and a null reference stays null.
                    nData[prop] = Clone(data[prop] as kd.Orm.DataEntity.DynamicObject);
                }
                else if (prop.PropertyType == typeof(kd.Orm.DataEntity.DynamicObjectCollection) || prop.PropertyType == typeof(kd.Core.Metadata.FieldElement.LocalDynamicObjectCollection) ) //单据头子，单据体
                {
                    kd.Orm.DataEntity.DynamicObjectCollection tmpDataSubs = Clone(data[prop] as kd.Orm.DataEntity.DynamicObjectCollection);
                    // A null or empty cloned collection is skipped, which leaves whatever
                    // collection the new object already holds.
                    if (null != tmpDataSubs && tmpDataSubs.Count > 0)
                    {
                        // When the new object already holds a collection instance for this
                        // property, the clones are appended to that instance. The property is
                        // assigned only when no instance exists and the property is writable.
                        kd.Orm.DataEntity.DynamicObjectCollection hasData = nData[prop] as kd.Orm.DataEntity.DynamicObjectCollection; //增加引用单据子单据体数据
                        if (null != hasData)
                        {
                            foreach (kd.Orm.DataEntity.DynamicObject sub in tmpDataSubs)
                            {
                                hasData.Add(sub);
                            }
                        }
                        else if (!prop.IsReadOnly) //原子实体单据体
                        {
                            nData[prop] = tmpDataSubs;
                        }
                    }
                }
                else if (prop.PropertyType.GetInterface("ICloneable") != null)
                {
                    // The null-conditional keeps a null value null. A string implements
                    // ICloneable, and its Clone returns the same instance.
                    nData[prop] = (data[prop] as ICloneable)?.Clone();
                }
                else
                {
                    // Everything else is copied as it is: value types by value, and reference
                    // types as a shared reference.
                    nData[prop] = data[prop];
                }
            }
            return nData;
        }

        /// <summary>
        /// Clones each item into a new collection of the same item type. A null collection yields
        /// null, and an empty one yields an empty collection.
        /// </summary>
        public static kd.Orm.DataEntity.DynamicObjectCollection Clone(this kd.Orm.DataEntity.DynamicObjectCollection data)
        {
            if (null == data) return null;

            kd.Orm.DataEntity.DynamicObjectCollection datas;//单据体子分类
            // A LocalDynamicObjectCollection keeps the source's Parent. A plain collection is
            // created with a null parent.
            if (data is kd.Core.Metadata.FieldElement.LocalDynamicObjectCollection)
            {
                datas = new kd.Core.Metadata.FieldElement.LocalDynamicObjectCollection(data.DynamicCollectionItemPropertyType, data.Parent);
            }
            else
            {
                datas = new kd.Orm.DataEntity.DynamicObjectCollection(data.DynamicCollectionItemPropertyType, null);
            }

            foreach (kd.Orm.DataEntity.DynamicObject subData in data)
            {
                datas.Add(Clone(subData));
            }
            return datas;
        }

        #endregion

        #region DynamicObjectCollection

        /// <summary>
        /// Maps each item through kv. A null collection yields null, and a null item yields a null
        /// entry.
        /// </summary>
        public static List<Dictionary<string,object>> kvs(this kd.Orm.DataEntity.DynamicObjectCollection data)
        {
            if (null == data) return null;
            var list = new List<Dictionary<string, object>>();
            foreach (kd.Orm.DataEntity.DynamicObject d in data)
            {
                list.Add(d.kv());
            }
            return list;
        }

        /// <summary>
        /// Applies the same src and tar renaming to every item, so every dictionary uses the same
        /// target keys.
        /// </summary>
        public static List<Dictionary<string,object>> kvs(this kd.Orm.DataEntity.DynamicObjectCollection data, string src, string tar)
        {
            if (null == data) return null;
            var list = new List<Dictionary<string, object>>();
            foreach (kd.Orm.DataEntity.DynamicObject d in data)
            {
                list.Add(d.kv(src, tar));
            }
            return list;
        }

        /// <summary>
        /// Calls the action with each item and its zero-based index, in order. A null collection
        /// does nothing.
        /// </summary>
        public static void ForEach(this kd.Orm.DataEntity.DynamicObjectCollection data, Action<kd.Orm.DataEntity.DynamicObject, int> action)
        {
            if (null != data)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    action.Invoke(data[i], i);
                }
            }
        }

        #endregion
         
        #endregion
        
        /// <summary>
        /// Builds the log text inside the delegate passed to log.d, so all the formatting below
        /// runs only when that delegate is invoked.
        /// </summary>
        public static void dw(this Diagnostics.Log log, string operate, kd.Core.DynamicForm.IOperationResult opr)
        {
            log.d(() =>
            {
                // A missing result logs the localized unknown-exception text.
                if (null == opr) return kd.Resource.ResManager.LoadKDString("未知异常！", "a7708775f7354089", "APP_ISVPAAC2016062210550", new object[0]);

                if(opr.IsSuccess)
                {
                    System.Text.StringBuilder b = new System.Text.StringBuilder();
                    foreach (kd.Orm.DataEntity.DynamicObject s in opr.SuccessDataEnity)
                    {
                        // Records the builder length before this entity so that a trailing space
                        // is removed only if this entity added something.
                        var n = b.Length;
                        var t = s.DynamicObjectType;
                        if (t.Properties.Contains("Id")) { b.Append(string.Format("Id={0} ", s["Id"])); }
                        if (t.Properties.Contains("BillNo")) { b.Append(string.Format("BillNo={0} ", s["BillNo"])); }
                        if (t.Properties.Contains("Number")) { b.Append(string.Format("Number={0} ", s["Number"])); }
                        if (t.Properties.Contains("Name")) { b.Append(string.Format("Name={0} ", s["Name"])); } 
                        // For an entity with Id 100 and BillNo "A1", this gives "Id=100 BillNo=A1;
                        // ". An entity with none of the four properties adds only "; ".
                        if (b.Length > n) b.Remove(b.Length-1, 1);
                        b.Append("; ");
                    }
                    return string.Format("{0} Result: {1}", operate, b.ToString());
                }
                else
                {
                    // Pending interaction flags take priority: the simple message is returned if
                    // it is present, and otherwise the localized special-exception text.
                    if(null != opr.InteractionContext && opr.InteractionContext.Option.GetInteractionFlag().Count > 0)
                    {
                        if(!string.IsNullOrWhiteSpace(opr.InteractionContext.SimpleMessage))
                        {
                            return opr.InteractionContext.SimpleMessage;
                        }
                        return kd.Resource.ResManager.LoadKDString("特定异常！", "9b187a39ab68430d", "APP_ISVPAAC2016062210550", new object[0]);
                    }
                    else
                    {
                        if (!opr.IsSuccess && opr.IsShowMessage)
                        {
                            // Merging runs before the fail results are read and, being inside the
                            // delegate, only when the message is built.
                            opr.MergeValidateErrors();
                            // Each failure message goes on its own line.
                            return string.Join(Environment.NewLine, opr.OperateResult.GetFailResult().Select(p => p.Message));
                        }
                        else
                        {
                            return kd.Resource.ResManager.LoadKDString("未知异常！", "a7708775f7354089", "APP_ISVPAAC2016062210550", new object[0]);
                        }
                    }                    
                }
            });
         
        }
    }
}
