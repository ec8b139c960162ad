/*
 * Builds the schema tree that describes how an annotated data class maps onto a form.
 * MetadataItemSchema holds a form key and a CLR type. MetadataEntitySchema is a header or entry
 * entity that holds child items and restrict (row-matching) properties. MetadataSchema is the root
 * and adds the form, the bill type, an event type and the header key fields.
 * MetadataPropertySchema is a single field together with how its value is written and read.
 * MetadataStoreAction fills these objects by reflection and then walks them to copy data into a
 * form model.
 */
using Kingdee.BOS.Core.DynamicForm;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    public partial class MetadataStoreAction
    {
        /// <summary>
        /// 元数据存储定义项目
        /// </summary>
        public class MetadataItemSchema
        {
            /// <summary>
            /// 单据属性Key
            /// </summary>
            public virtual string Key { get; set; }

            /// <summary>
            /// 当前数据类型
            /// </summary>
            public Type Prototype { get; set; }
        }

        /// <summary>
        /// 元数据存储定义
        /// </summary>
        public class MetadataSchema : MetadataEntitySchema
        {
            /// <summary>
            /// 元数据FormId
            /// </summary>
            public string FormId { get; set; }

            /// <summary>
            /// 元数据单据类型Id
            /// </summary>
            public string ObjectId { get; set; }

            /// <summary>
            /// 元数据事件
            /// </summary>
            public Type Handler { get; set; }

            /// <summary>
            /// These key fields are filled by ParseFormSchema from the form's main-org, bill-number
            /// and bill-type fields. They are taken out of Restricts or Properties, and later read
            /// to find, create or scope the bill.
            /// </summary>
            public MetadataPropertySchema PkOrgId { get; set; }
            public MetadataPropertySchema PkCode { get; set; }
            public MetadataPropertySchema PkObjId { get; set; }

            /// <summary>
            /// The base constructor assigns Restricts through this virtual setter, so the list it
            /// creates lands in this override's storage.
            /// </summary>
            public override List<MetadataPropertySchema> Restricts { get; set; }
        }

        /// <summary>
        /// 元数据实体Schema
        /// </summary>
        public class MetadataEntitySchema : MetadataItemSchema
        {
            /// <summary>
            /// 元数据主键Id
            /// </summary>
            public MetadataPropertySchema PkId { get; set; }

            /// <summary>
            /// 是否移除不存在的行
            /// </summary>
            public virtual bool IsRemoveNotExist { get; set; }

            /// <summary>
            /// When true, InvokeValueForEntite deletes every existing row of the entry before
            /// writing data rows.
            /// </summary>
            public virtual bool IsClear { get; set; }

            /// <summary>
            /// True when the property type is generic and implements IEnumerable; Prototype is then
            /// the first generic argument, e.g. List&lt;Line&gt; gives Line.
            /// </summary>
            public virtual bool IsEnumerator { get; set; }

            /// <summary>
            /// Holds child entity schemas and non-restrict property schemas in declaration order;
            /// each is written for every data row.
            /// </summary>
            public virtual List<MetadataItemSchema> Properties { get; set; }

            /// <summary>
            /// Restrict properties: every one must equal the existing row's value for a data
            /// element to match that row, and they are written only when a row is created.
            /// </summary>
            public virtual List<MetadataPropertySchema> Restricts { get; set; }

            /// <summary>
            /// The property on the parent object that holds this entity's data; it is null only for
            /// the root, which uses the data object itself.
            /// </summary>
            public PropertyInfo Property { get; set; }

            /// <summary>
            /// Both lists start empty so the parser can add items without null checks.
            /// </summary>
            public MetadataEntitySchema()
            {
                this.Properties = new List<MetadataItemSchema>();
                this.Restricts = new List<MetadataPropertySchema>();
            }
        }

        /// <summary>
        /// 元数据属性Schema
        /// </summary>
        public class MetadataPropertySchema : MetadataItemSchema
        {
            /// <summary>
            /// 操作方式
            /// </summary>
            public OpActions Actions { get; set; }

            /// <summary>
            /// 赋值方式
            /// </summary>
            public OpValues Type { get; set; }

            /// <summary>
            /// 是否主键
            /// </summary>
            public bool IsRestrict { get; set; }

            /// <summary>
            /// 默认值
            /// </summary>
            public object Default { get; set; }

            /// <summary>
            /// Read by reflection on the containing data object to get this field's value.
            /// </summary>
            public PropertyInfo Property { get; set; }
        }
    }
}
