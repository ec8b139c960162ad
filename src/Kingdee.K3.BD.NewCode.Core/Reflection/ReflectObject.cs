/*
 * Calls methods by name on a type or an instance, including non-public and static ones. Invoke
 * walks from Type up through its base types and takes the first method whose name and parameter
 * count match and whose parameters accept every argument. A static method is called without the
 * instance. MissingMethodException is thrown when no type in the chain has a match.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Core.Reflection
{
    /// <summary>
    /// 反射调用（含非公有成员）
    /// </summary>
    public class ReflectObject
    {
        private const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        public Type Type { get; private set; }

        public object Instance { get; private set; }

        public ReflectObject(Type type, object instance)
        {
            // When no type is given, the instance's runtime type is used; both null throws.
            Type = type ?? instance?.GetType() ?? throw new ArgumentNullException(nameof(type));
            Instance = instance;
        }

        /// <summary>
        /// 调用名称与参数个数相符、参数类型可接受的方法。
        /// </summary>
        public object Invoke(string name, params object[] args)
        {
            args = args ?? new object[0];
            // Walking base types is needed because GetMethods does not return private methods
            // declared on a base type, even with FlattenHierarchy.
            for (var type = Type; type != null; type = type.BaseType)
            {
                // When several overloads accept the arguments, the one GetMethods lists first is
                // used.
                var method = type.GetMethods(FLAGS).FirstOrDefault(m => m.Name == name && Accepts(m.GetParameters(), args));
                if (method != null) return method.Invoke(method.IsStatic ? null : Instance, args);
            }
            throw new MissingMethodException(Type.FullName, name);
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (int i = 0; i < args.Length; i++)
            {
                // Matching is exact, not by conversion: a null for an int? parameter is rejected
                // because Nullable is a value type, and a boxed int does not fit a long parameter.
                if (args[i] == null ? parameters[i].ParameterType.IsValueType : !parameters[i].ParameterType.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
    }
}
