/*
 * Resolves a type from its name. It first tries a case-insensitive Type.GetType on the full name,
 * then looks up the text before the first comma in every loaded assembly. It throws
 * TypeLoadException when both fail; for "A.B, Lib" the fallback searches for "A.B".
 */
using System;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Core
{
    /// <summary>
    /// 组件：由 "命名空间.类型, 程序集" 得到类型。
    /// </summary>
    public class Component
    {
        public string Name { get; private set; }

        public Type Prototype { get; private set; }

        public Component(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
            Name = name.Trim();
            Prototype = Type.GetType(Name, false, true)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(p => p.GetType(Name.Split(',')[0].Trim(), false, true)).FirstOrDefault(p => p != null)
                ?? throw new TypeLoadException("Component not found: " + Name);
        }
    }
}
