/*
 * Reads values out of one or more form data objects by walking a dotted key path through form
 * metadata. Each lookup first turns an entity name into a chain of entities (head, then entry,
 * then sub-entry). It narrows the root rows through that chain, using positions from an Indexs,
 * and keeps the first remaining row. The key is then split on dots into element descriptors, where
 * the kind of each depends on the one before it, and these are applied in turn before locale
 * values are turned into text. Resolvers registered through Define take priority over this
 * metadata walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;

using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    public class MetadataReaderAccessor
    {
        /// <summary>
        /// Separator for key paths; because splitting uses RemoveEmptyEntries, "A..B" yields the
        /// two segments "A" and "B".
        /// </summary>
        private static readonly char[] _sp = new char[] { '.' };
        /// <summary>
        /// Root rows; every lookup starts from a fresh List copy of this array, so the narrowing in
        /// GetEntiteValue never changes it.
        /// </summary>
        private DynamicObject[] _data;
        /// <summary>
        /// First HeadEntity among the form's entries, found once in the constructor and yielded
        /// first by GetInheritEntites; null when the form has none.
        /// </summary>
        private Element _cache_head_element;
        /// <summary>
        /// Custom resolvers keyed by the exact key string; created lazily by Define and consulted
        /// before any metadata lookup.
        /// </summary>
        private Dictionary<string, Func<MetadataReaderAccessor, string, string, Indexs, Object>> UserDefines;

        public Kingdee.BOS.Context Context { get; private set; }

        public FormMetadata Form { get; private set; }

        /// <summary>
        /// Loads the form metadata by id through MetaDataServiceHelper and wraps the single object
        /// in a one-element array before delegating.
        /// </summary>
        public MetadataReaderAccessor(Kingdee.BOS.Context context, string formId, DynamicObject data) : this(context, Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(context, formId), new DynamicObject[] { data })
        {

        }
        public MetadataReaderAccessor(Kingdee.BOS.Context context, FormMetadata form, DynamicObject data) : this(context, form, new DynamicObject[] { data })
        {

        }
        public MetadataReaderAccessor(Kingdee.BOS.Context context, string formId, IEnumerable<DynamicObject> data) : this(context, Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(context, formId), data)
        {

        }
        /// <summary>
        /// ToArray takes a snapshot of the sequence, so later changes to the passed collection do
        /// not change which rows are read.
        /// </summary>
        public MetadataReaderAccessor(Kingdee.BOS.Context context, FormMetadata form, IEnumerable<DynamicObject> data)
        {
            this.Context = context;
            this.Form = form;
            this._data = data.ToArray();
            this._cache_head_element = (from p in Form.BusinessInfo.Entrys
                                        where p is HeadEntity
                                        select p).FirstOrDefault();
        }

        /// <summary>
        /// Registering a key again replaces the earlier resolver; the resolver receives this
        /// accessor plus the entity, key and indexs given to the lookup.
        /// </summary>
        public void Define(string key, Func<MetadataReaderAccessor, string, string, Indexs, Object> action)
        {
            if (UserDefines == null)
            {
                UserDefines = new Dictionary<string, Func<MetadataReaderAccessor, string, string, Indexs, Object>>();
            }
            UserDefines[key] = action;
        }
        public int GetEntityCount(string entity) => this.GetEntityCount(entity, new Indexs());
        /// <summary>
        /// Counts the rows left after narrowing through the same entity chain used for value
        /// lookups. Example: two root objects each with 3 rows in an entry and no index for it
        /// gives 6; with the entry's index set to 1 it gives 1; with index 5 it gives 0.
        /// </summary>
        public int GetEntityCount(string entity, Indexs indexs)
        {
            var tdata = new List<DynamicObject>(this._data);
            foreach (var item in this.GetInheritEntites(entity))
            {
                tdata = this.GetEntiteValue(tdata, item as Entity, indexs);
            }
            // tdata starts non-null and GetEntiteValue returns null only when given null, so the
            // zero branch covers only that case.
            return tdata == null ? 0 : tdata.Count;
        }


        /// <summary>
        /// 继承取值
        /// 语法为：
        ///     字段.属性.属性...
        ///     $: 转储字段
        /// </summary>
        public object GetInheritValue(string key) => this._GetInheritValue("", key, new Indexs());
        /// <summary>
        /// Same lookup as the untyped overload, converted with Util.Convert to the requested type.
        /// </summary>
        public T GetInheritValue<T>(string key) => Core.Utils.Util.Convert<T>(this._GetInheritValue("", key, new Indexs()));
        public bool IsAnyValue(string key, Object value) => this.IsAnyValue("", key, new Indexs(), value);
        /// <summary>
        /// When the resolved value is an array (for example from a "$" segment over a collection),
        /// the result is true if any element equals value; otherwise the single value is compared.
        /// Null matches null.
        /// </summary>
        public bool IsAnyValue(string entity, string key, Indexs indexs, object value)
        {
            var data = this._GetInheritValue(entity, key, indexs);
            if (data is Array)
            {
                foreach (var p in (data as Array))
                {
                    if (this.Equal(p, value))
                    {
                        return true;
                    }
                }
                return false;
            }
            return this.Equal(data, value);
        }
        public object GetInheritValue(string entity, string key, Indexs indexs) => this._GetInheritValue(entity, key, indexs);
        public T GetInheritValue<T>(string entity, string key, Indexs indexs) => Core.Utils.Util.Convert<T>(this._GetInheritValue(entity, key, indexs));

        /// <summary>
        /// Order matters: a user resolver wins only when indexs is not null; a blank key returns
        /// null. Only the first row left after narrowing is read, so without an index for an entry
        /// entity the value comes from the first entry row of the first root object that has
        /// entries.
        /// </summary>
        private object _GetInheritValue(string entity, string key, Indexs indexs)
        {
            if (UserDefines != null && indexs != null && UserDefines.ContainsKey(key))
            {
                return UserDefines[key](this, entity, key, indexs);
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                var datas = new List<DynamicObject>(this._data);
                foreach (var item in this.GetInheritEntites(entity))
                {
                    datas = this.GetEntiteValue(datas, item as Entity, indexs);
                }
                if (datas != null && datas.Count > 0)
                {
                    var data = datas[0];
                    return this.GetInheritValue(data, key);
                }
            }
            return null;
        }

        /// <summary>
        /// Each descriptor consumes the previous result; a null partway through is passed on, and
        /// most handlers then return null.
        /// </summary>
        private object GetInheritValue(DynamicObject item, string key)
        {
            Object data = item;
            foreach (var element in this.GetInheritElements(key))
            {
                data = this.GetElementValue(data, element);
            }
            return this.FormatInheritValue(data);
        }

        /// <summary>
        /// Yields the entities to narrow through, from the head down. A blank name gives the head
        /// only, a sub-entry gives head, its parent entry and itself, and a sub-head or entry gives
        /// head and itself. A name that matches none of these yields nothing, so the rows stay at
        /// the root objects.
        /// </summary>
        private IEnumerable<Object> GetInheritEntites(string entity)
        {
            if (string.IsNullOrWhiteSpace(entity))
            {
                yield return this._cache_head_element;
                yield break;
            }
            var element = Form.BusinessInfo.GetEntity(entity);
            if (element is HeadEntity)
            {
                yield return element;
            }
            else if (element is SubEntryEntity)
            {
                yield return this._cache_head_element;
                yield return ((SubEntryEntity)element).ParentEntity;
                yield return element;
            }
            else if (element is SubHeadEntity || element is EntryEntity)
            {
                yield return this._cache_head_element;
                yield return element;
            }
        }
        /// <summary>
        /// Each segment is interpreted by the descriptor before it. Example "FMaterialId.FNumber":
        /// the first segment has no predecessor and becomes the form field; the second follows a
        /// BaseDataField and becomes a ReflectPropertyElement if it matches that field's number
        /// property.
        /// </summary>
        private IEnumerable<Object> GetInheritElements(string key)
        {
            List<Object> elements = new List<Object>();
            string[] entitys = key.Split(MetadataReaderAccessor._sp, StringSplitOptions.RemoveEmptyEntries);
            foreach (var e in entitys)
            {
                var r = elements.LastOrDefault();
                // A property element that is followed by another segment is marked Inherit, so its
                // handler returns the GetRefPropertyValue2 result as is and the next segment reads
                // from that.
                if (r is ReflectPropertyElement)
                {
                    (r as ReflectPropertyElement).Inherit = true;
                }
                // Tested before the null check, so "$X" works as the first segment too and reads
                // the stored property X from whatever the previous step returned.
                if (e.StartsWith("$"))
                {
                    this.InheritElement(elements, r, e); continue;
                }
                if (r == null)
                {
                    this.InheritElement(elements, e); continue;
                }
                if (r is BaseDataField)
                {
                    this.InheritElement(elements, e, r as BaseDataField); continue;
                }
                if (r is RelatedFlexGroupField)
                {
                    this.InheritElement(elements, e, r as RelatedFlexGroupField); continue;
                }
                // Any other predecessor (plain field, store element, unknown element) makes an
                // UnknownElement that DefineValue resolves later by its parent's type.
                elements.Add(new UnknownElement() { Parent = r, Key = e });
            }
            return elements;
        }

        /// <summary>
        /// The parent is not used; only the leading "$" is stripped.
        /// </summary>
        private void InheritElement(List<object> elements, Object parent, string key)
        {
            elements.Add(new ReflectStoreElement() { Key = key.Substring(1) });
        }

        /// <summary>
        /// Top-level segments are looked up as form fields; an unknown name becomes a parentless
        /// UnknownElement, which DefineValue resolves to null.
        /// </summary>
        private void InheritElement(List<object> elements, string key)
        {
            var element = Form.BusinessInfo.GetField(key);
            if (element != null)
            {
                elements.Add(element); return;
            }
            elements.Add(new UnknownElement() { Key = key });
        }

        /// <summary>
        /// Tried in order, all case-insensitive: number property, name property, declared reference
        /// properties, then child BasePropertyField keys, which map to their SourceField key. The
        /// stored Key uses the metadata's spelling, not the caller's.
        /// </summary>
        private void InheritElement(List<object> elements, string key, BaseDataField field)
        {
            #region 基础资料
            if (field.NumberProperty != null && string.Equals(field.NumberProperty.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                elements.Add(new ReflectPropertyElement() { Parent = field, Key = field.NumberProperty.Key }); return;
            }
            if (field.NameProperty != null && string.Equals(field.NameProperty.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                elements.Add(new ReflectPropertyElement() { Parent = field, Key = field.NameProperty.Key }); return;
            }
            RefPropertyElement prop = (from p in field.RefPropertyKeys
                                       where string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)
                                       select p).FirstOrDefault();
            if (prop != null)
            {
                elements.Add(new ReflectPropertyElement() { Parent = field, Key = prop.Key }); return;
            }
            var fe = (from p in (field as Field).ChildrenFields
                      where p is BasePropertyField && string.Equals((p as BasePropertyField).Key, key, StringComparison.OrdinalIgnoreCase)
                      select p).FirstOrDefault();
            if (fe != null)
            {
                elements.Add(new ReflectPropertyElement() { Parent = field, Key = (fe as BasePropertyField).SourceField.Key }); return;
            }
            #endregion
            elements.Add(new UnknownElement() { Parent = field, Key = key });
        }

        /// <summary>
        /// Keys found in the related flex metadata become real fields; others, such as FNumber or
        /// FName, become UnknownElement for DefineValue.
        /// </summary>
        private void InheritElement(List<object> elements, string key, RelatedFlexGroupField field)
        {
            var element = field.RelateFlexBusinessInfo.GetField(key);
            if (element != null)
            {
                elements.Add(element); return;
            }
            elements.Add(new UnknownElement() { Parent = field, Key = key });
        }

        /// <summary>
        /// 本地化字段的值在这里会转成字符串
        /// </summary>
        private Object FormatInheritValue(Object data)
        {
            if (data != null)
            {
                // Arrays are converted in place element by element and the same array instance is
                // returned.
                if (data is Array)
                {
                    this.FormatInheritValue(data as Array);
                }
                else if (data is Kingdee.BOS.LocaleValue)
                {
                    // A locale value becomes the string for the current user's LCID.
                    return (data as Kingdee.BOS.LocaleValue)[this.Context.UserLocale.LCID].ToString();
                }
                else if (data is LocalDynamicObjectCollection)
                {
                    // A localized collection yields the "Name" of the item for the user's LCID,
                    // created if it does not exist.
                    return (data as LocalDynamicObjectCollection).GetOrCreateItemByLocaleId(this.Context.UserLocale.LCID)["Name"].ToString();
                }
            }
            return data;
        }
        private void FormatInheritValue(Array data)
        {
            // Nested arrays are handled by the object overload, which calls back into this one.
            if (data != null)
            {
                for (var i = 0; i < data.Length; i++)
                {
                    data.SetValue(this.FormatInheritValue(data.GetValue(i)), i);
                }
            }
        }
        /// <summary>
        /// The head keeps the current rows; any other entity flattens each row's collection named
        /// by EntryName into one list. If indexs has this entity's key, only the row at that
        /// position is kept, and an out-of-range position leaves the list empty. Example: rows with
        /// 2 and 3 entries give 5, and index 3 keeps the second row's second entry.
        /// </summary>
        private List<DynamicObject> GetEntiteValue(List<DynamicObject> data, Entity element, Indexs indexs)
        {
            if (data != null)
            {
                List<DynamicObject> olddata = new List<DynamicObject>();
                if (element is HeadEntity)
                {
                    olddata = new List<DynamicObject>(data);
                }
                else
                {
                    data.ForEach(p =>
                    {
                        olddata.AddRange(p[element.EntryName] as DynamicObjectCollection);
                    });
                }
                if (indexs.Contains(element.Key))
                {
                    var entry = olddata.ElementAtOrDefault(indexs.TryGet(element.Key));
                    olddata.Clear();
                    if (entry != null) olddata.Add(entry);
                }
                return olddata;
            }
            return data;
        }

        /// <summary>
        /// Dispatches on the descriptor type; anything else yields null.
        /// </summary>
        private Object GetElementValue(object data, Object element)
        {
            if (element is Field)
            {
                return this.InheritValue(element as Field, data);
            }
            if (element is ReflectStoreElement)
            {
                return this.InheritValue(element as ReflectStoreElement, data);
            }
            if (element is ReflectPropertyElement)
            {
                return this.InheritValue(element as ReflectPropertyElement, data);
            }
            if (element is UnknownElement)
            {
                return this.InheritValue(element as UnknownElement, data);
            }
            return null;
        }

        /// <summary>
        /// Fields are read only from a DynamicObject; lot fields take their own path.
        /// </summary>
        private Object InheritValue(Field element, Object data)
        {
            var entry = data as DynamicObject;
            if (entry != null)
            {
                if (element is LotField)
                {
                    return this.InheritValue(element as LotField, data);
                }
                else
                {
                    return element.GetFieldValue(entry);
                }
            }
            return null;
        }
        /// <summary>
        /// Tries the raw lot property first, then the field value as a string, then the "_Text"
        /// companion property. The string form is what the FNUMBER/FNAME case of the property
        /// handler expects.
        /// </summary>
        private Object InheritValue(LotField element, Object data)
        {
            var entry = data as DynamicObject;
            object lotval = entry[element.PropertyName];
            if (lotval != null)
            {
                return lotval;
            }
            var lots = Core.Utils.Util.Convert<string>(element.GetFieldValue(entry));
            if (lots == null)
            {
                lots = Core.Utils.Util.Convert<string>(entry[element.PropertyName + "_Text"]);
            }
            return lots;
        }

        /// <summary>
        /// A single object gives one property value; a collection or array gives an array with one
        /// value per DynamicObject row, skipping other elements. Such arrays are later localized by
        /// FormatInheritValue.
        /// </summary>
        private Object InheritValue(ReflectStoreElement element, Object data)
        {
            if (data is DynamicObject)
            {
                var entry = data as DynamicObject;
                if (entry != null)
                {
                    return entry[element.Key];
                }
            }
            else if (data is DynamicObjectCollection)
            {
                var entrys = data as DynamicObjectCollection;
                if (entrys != null)
                {
                    return (from p in entrys
                            select (Object)p[element.Key]).ToArray();
                }
            }
            else if (data is Array)
            {
                var entrys = data as Array;
                if (entrys != null)
                {
                    return Core.Utils.Util.Select<Object>(Core.Utils.Util.Where(entrys, p => p is DynamicObject && p != null), p => (Object)(p as DynamicObject)[element.Key]).ToArray();
                }
            }
            return null;
        }

        private object InheritValue(ReflectPropertyElement element, Object data)
        {
            // Multi-select fields read the property from each selected row and join the results
            // with ";". Inherit chooses GetRefPropertyValue2 over GetRefPropertyValue.
            if (element.Parent is MulBaseDataField)
            {
                var entrys = data as DynamicObjectCollection;
                if (entrys != null)
                {
                    var parent = element.Parent as MulBaseDataField;
                    return string.Join(";", (from x in entrys
                                             select element.Inherit
                                                 ? (Object)((BaseDataField)parent).GetRefPropertyValue2(x[parent.PropertyName] as DynamicObject, element.Key)
                                                 : (Object)((BaseDataField)parent).GetRefPropertyValue(x[parent.PropertyName] as DynamicObject, element.Key)).ToArray());
                }
            }
            else if (element.Parent is MulAssistantField)
            {
                var entrys = data as DynamicObjectCollection;
                if (entrys != null)
                {
                    var parent = element.Parent as MulAssistantField;
                    return string.Join(";", (from x in entrys
                                             select element.Inherit
                                                 ? (Object)((BaseDataField)parent).GetRefPropertyValue2(x[parent.PropertyName] as DynamicObject, element.Key)
                                                 : (Object)((BaseDataField)parent).GetRefPropertyValue(x[parent.PropertyName] as DynamicObject, element.Key)).ToArray());
                }
            }
            else
            {
                // A single reference reads GetRefPropertyValue2 first; when it is not followed by
                // another segment and that gives a DynamicObject, it falls back to
                // GetRefPropertyValue.
                var entry = data as DynamicObject;
                if (entry != null)
                {
                    var parent = element.Parent as BaseDataField;
                    var val = parent.GetRefPropertyValue2(entry, element.Key);
                    if (!element.Inherit && val is DynamicObject)
                    {
                        return parent.GetRefPropertyValue(entry, element.Key);
                    }
                    return val;
                }
                else if (element.Parent is LotField && data is string)
                {
                    if (string.Equals(element.Key, "FNUMBER", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(element.Key, "FNAME", StringComparison.OrdinalIgnoreCase))
                    {
                        return Core.Utils.Util.Convert<string>(data);
                    }
                }
            }
            return null;
        }

        private Object InheritValue(UnknownElement element, Object data)
        {
            return this.DefineValue(element.Parent, element.Key, data);
        }

        /// <summary>
        /// The first matching type in this order wins; any other parent, including null, gives
        /// null.
        /// </summary>
        private Object DefineValue(Object parent, string key, Object data)
        {
            if (parent is BillStatusField)
            {
                return this.DefineValue((parent as BillStatusField), key, data);
            }
            if (parent is ItemClassTypeField)
            {
                return this.DefineValue((parent as ItemClassTypeField), key, data);
            }
            if (parent is ComboField)
            {
                return this.DefineValue((parent as ComboField), key, data);
            }
            if (parent is RelatedFlexGroupField)
            {
                return this.DefineValue((parent as RelatedFlexGroupField), key, data);
            }
            return null;
        }

        /// <summary>
        /// Keys are matched case-sensitively. "Value"/"FNumber" returns the stored status, and
        /// "Name"/"FName" returns the matching status item's name. Any other key, a blank status or
        /// an unknown status gives "", so "fname" gives "".
        /// </summary>
        private Object DefineValue(BillStatusField element, string key, object data)
        {
            var status = data as String;
            if (Inside(key, "Value", "FNumber"))
            {
                return status;
            }
            if (Inside(key, "Name", "FName"))
            {
                if (string.IsNullOrWhiteSpace(status))
                {

                }
                else
                {
                    var stat = (from p in element.StatusItems
                                where p.StatusValue == status
                                select p).FirstOrDefault();
                    if (stat != null)
                    {
                        return stat.StatusName;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Same pattern as the status field: the name comes from the lookup object whose FormId
        /// equals the stored value.
        /// </summary>
        private Object DefineValue(ItemClassTypeField element, string key, object data)
        {
            var type = data as String;
            if (Inside(key, "Value", "FNumber"))
            {
                return type;
            }
            if (Inside(key, "Name", "FName"))
            {
                if (string.IsNullOrWhiteSpace(type))
                {

                }
                else
                {
                    var formid = (from p in element.LookUpObjectList
                                  where p.FormId == type
                                  select p).FirstOrDefault();
                    if (formid != null)
                    {
                        return formid.Name;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Same pattern again: the name is the "Caption" of the enum item whose "Value" equals the
        /// stored string.
        /// </summary>
        private Object DefineValue(ComboField element, string key, object data)
        {
            var combo = data as String;
            if (Inside(key, "Value", "FNumber"))
            {
                return combo;
            }
            if (Inside(key, "Name", "FName"))
            {
                if (string.IsNullOrWhiteSpace(combo))
                {

                }
                else
                {
                    var items = element.EnumObject["Items"] as DynamicObjectCollection;
                    var item = (from p in items
                                where Core.Utils.KUtil.Get<String>(p, "Value") == combo
                                select p).FirstOrDefault();
                    if (item != null)
                    {
                        return Core.Utils.KUtil.Get<String>(item, "Caption");
                    }
                }
            }
            return "";
        }
        private Object DefineValue(RelatedFlexGroupField element, string key, object data)
        {
            var entry = data as DynamicObject;
            // Only exact "FNumber" or "FName" on a row proceed; everything else gives "". The
            // later case-insensitive check therefore only separates those two.
            if (!Inside(key, "FNumber", "FName") || entry == null)
            {
                return "";
            }
            // Each related field's bound value is gathered in Tabindex order into one JSON array,
            // which is then joined with "." as a display name or as a number.
            var fields = element.RelateFlexBusinessInfo.GetFieldList().OrderBy(p => p.Tabindex);
            var arrs = new Kingdee.BOS.JSON.JSONArray();
            foreach (var field in fields)
            {
                element.GetBindSinleValue(field.Key, entry, arrs, 0, false);
            }
            if (string.Equals(key, "FName", StringComparison.OrdinalIgnoreCase))
            {
                return element.GetDisplayName(arrs, ".");
            }
            else
            {
                return element.GetNumber(arrs, ".");
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison against each candidate.
        /// </summary>
        private bool Inside(string src, params string[] args)
        {
            foreach (var e in args)
            {
                if (string.Equals(src, e))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Null-safe comparison using the first value's Equals, so types must match exactly: a
        /// boxed int 1 does not equal a boxed long 1.
        /// </summary>
        private bool Equal(Object v1, Object v2)
        {
            if (v1 == null && v2 == null)
            {
                return true;
            }
            if (v1 == null || v2 == null)
            {
                return false;
            }
            return v1.Equals(v2);
        }

        /// <summary>
        /// Ordered list of entity key to row position pairs. GetEntiteValue checks Contains before
        /// TryGet, so an entity with no entry means all rows rather than row 0.
        /// </summary>
        public class Indexs
        {
            private List<Token> Tokens;

            public int this[string entity]
            {
                get => this.TryGet(entity);
                set => this.Reset(entity, value);
            }

            public Indexs()
            {
                this.Tokens = new List<Token>();
            }

            public bool Contains(string entity)
            {
                return (from p in this.Tokens
                        where p.Entity == entity
                        select p).FirstOrDefault() != null;
            }
            /// <summary>
            /// Returns 0 for an entity that has no entry.
            /// </summary>
            public int TryGet(string entity)
            {
                var token = (from p in this.Tokens
                             where p.Entity == entity
                             select p).FirstOrDefault();
                if (token != null)
                {
                    return token.Index;
                }
                return 0;
            }

            /// <summary>
            /// Updates an existing entry or appends a new one. Updating an entity drops every entry
            /// after it, so deeper positions do not survive a change above them. Example: [Entry=2,
            /// Sub=1] then Reset("Entry", 0) gives [Entry=0].
            /// </summary>
            public void Reset(string entity, int index)
            {
                var at = 0;
                for (at = 0; at < this.Tokens.Count; at++)
                {
                    if (entity == this.Tokens[at].Entity)
                    {
                        this.Tokens[at].Index = index;
                        break;
                    }
                }
                if (at >= this.Tokens.Count)
                {
                    this.Tokens.Add(new Token(entity, index));
                }
                else if (at < this.Tokens.Count - 1)
                {
                    this.Tokens.RemoveRange(at + 1, this.Tokens.Count - 1 - at);
                }
            }

            /// <summary>
            /// Copies each token, so changing the clone leaves this instance unchanged.
            /// </summary>
            public Indexs Clone()
            {
                var index = new Indexs();
                foreach (var token in this.Tokens)
                {
                    index.Tokens.Add(new Token(token));
                }
                return index;
            }

            private class Token
            {
                public string Entity { get; set; }
                public int Index { get; set; }

                public Token(string entity, int index)
                {
                    this.Entity = entity;
                    this.Index = index;
                }
                public Token(Token index)
                {
                    this.Entity = index.Entity;
                    this.Index = index.Index;
                }
            }
        }
        /// <summary>
        /// Property of a base data field; Key holds the property name as spelled in the metadata.
        /// </summary>
        private class ReflectPropertyElement
        {
            public Field Parent { get; set; }

            public String Key { get; set; }

            public bool Inherit { get; set; }
        }
        private class ReflectStoreElement
        {
            public String Key { get; set; }
        }
        private class UnknownElement
        {
            public Object Parent { get; set; }

            public String Key { get; set; }
        }
    }
}
