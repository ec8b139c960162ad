using System;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 表单元数据标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class MetadataAttribute : Attribute
    {
        /// <summary>
        /// FormID
        /// </summary>
        public String FormId { get; set; }
        /// <summary>
        /// OID
        /// </summary>
        public String ObjectId { get; set; }
        /// <summary>
        /// Handler
        /// </summary>
        public Type Handler { get; set; }
        /// <summary>
        /// 表单元数据标记
        /// </summary>
        public MetadataAttribute() { }
        /// <summary>
        /// 表单元数据标记
        /// </summary>
        /// <param name="formId">FormID</param>
        public MetadataAttribute(String formId)
        {
            // Only FormId is set. ObjectId and Handler stay null unless named arguments set them.
            // AllowMultiple lets one class carry several of these, for example one per form.
            FormId = formId;
        }
        /// <summary>
        /// 表单元数据标记
        /// </summary>
        /// <param name="formId">FormID</param>
        /// <param name="objectId">OID</param>
        public MetadataAttribute(String formId, String objectId)
        {
            // Handler remains null unless it is set as a named argument.
            FormId = formId;
            ObjectId = objectId;
        }
    }

    /// <summary>
    /// 属性元数据标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class MetadataEntityAttribute : Attribute
    {
        /// <summary>
        /// 数据实体名称
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// 是否删除目标元数据多余的子项
        /// </summary>
        public virtual Boolean IsRemoveNotExist { get; set; } = false;
        /// <summary>
        /// 是否清空子项
        /// </summary>
        public virtual Boolean IsClear { get; set; } = false;
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        public MetadataEntityAttribute() { }
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        /// <param name="key">数据实体名称</param>
        public MetadataEntityAttribute(String key)
        {
            // IsRemoveNotExist and IsClear keep their false defaults unless they are set as named
            // arguments.
            Key = key;
        }
    }

    /// <summary>
    /// 属性元数据标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class MetadataPropertyAttribute : Attribute
    {
        /// <summary>
        /// 属性名称
        /// </summary>
        public String Key { get; set; }
        /// <summary>
        /// 属性的操作类型 <see cref="OpActions"/>
        /// </summary>
        public OpActions Actions { get; set; }
        /// <summary>
        /// 属性值类型 <see cref="OpValues"/>
        /// </summary>
        public OpValues Type { get; set; }
        /// <summary>
        /// 属性值限制
        /// </summary>
        public Boolean Restrict { get; set; } = false;
        /// <summary>
        /// 属性值不存在时的默认值
        /// </summary>
        public Object Default { get; set; }
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        public MetadataPropertyAttribute() { }
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        /// <param name="key">属性名称</param>
        public MetadataPropertyAttribute(String key)
        {
            // Actions and Type keep their enum default of zero, Restrict stays false and Default
            // stays null.
            Key = key;
        }
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        /// <param name="key">属性名称</param>
        /// <param name="type">属性值类型</param>
        public MetadataPropertyAttribute(String key, OpValues type)
        {
            // Actions keeps its zero value unless it is set as a named argument.
            Key = key;
            Type = type;
        }
        /// <summary>
        /// 属性元数据标记
        /// </summary>
        /// <param name="key">属性名称</param>
        /// <param name="action">属性的操作类型</param>
        public MetadataPropertyAttribute(String key, OpActions action)
        {
            // Type keeps its zero value unless it is set as a named argument.
            Key = key;
            Actions = action;
        }

        /// <summary>
        /// 属性元数据标记
        /// </summary>
        /// <param name="key">属性名称</param>
        /// <param name="type">属性值类型</param>
        /// <param name="action">属性的操作类型</param>
        public MetadataPropertyAttribute(String key, OpValues type, OpActions action)
        {
            // Restrict and Default still need named arguments.
            Key = key;
            Type = type;
            Actions = action;
        }
    }
}
