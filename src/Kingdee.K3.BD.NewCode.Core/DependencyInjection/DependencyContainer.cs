/*
 * Builds services from a list of registrations and a per-thread map of scoped values. GetService
 * checks the current thread's scoped values first, then the most recent registration for the type.
 * Otherwise it constructs any non-abstract class other than string directly. Construction uses the
 * public constructor with the most parameters and fills each parameter by the same lookup.
 * Registrations with Scoped lifetime yield null instead of an instance, so scoped services come
 * only from values set with Scoped<T> on the current thread until ClearScoped empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Kingdee.K3.BD.NewCode.Core.DependencyInjection
{
    /// <summary>
    /// 依赖容器：按注册构造服务；未注册的具体类通过构造函数创建，参数能从容器取得的就填入，否则为 null。
    /// 请求范围的值按线程保存。
    /// </summary>
    public class DependencyContainer
    {
        private readonly List<DependencyDescriptor> _descriptors = new List<DependencyDescriptor>();

        /// <summary>
        /// ThreadLocal gives each thread its own dictionary, created on that thread's first access.
        /// </summary>
        private readonly ThreadLocal<Dictionary<Type, object>> _scoped = new ThreadLocal<Dictionary<Type, object>>(() => new Dictionary<Type, object>());

        public void Add(DependencyDescriptor descriptor)
        {
            lock (_descriptors) _descriptors.Add(descriptor);
        }

        /// <summary>
        /// 设置请求范围的值。
        /// </summary>
        public void Scoped<T>(T value)
        {
            // The key is the static type T, so Scoped<IFoo>(impl) is found by
            // GetService(typeof(IFoo)), not by impl's concrete type.
            _scoped.Value[typeof(T)] = value;
        }

        /// <summary>
        /// 清除当前线程的请求范围值。
        /// </summary>
        public void ClearScoped()
        {
            _scoped.Value.Clear();
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        public T GetRequiredService<T>()
        {
            return (T)GetRequiredService(typeof(T));
        }

        public object GetRequiredService(Type serviceType)
        {
            return GetService(serviceType) ?? throw new InvalidOperationException("No service for type " + serviceType.FullName);
        }

        public object GetService(Type serviceType)
        {
            if (_scoped.Value.TryGetValue(serviceType, out object value)) return value;
            // LastOrDefault makes the latest registration for a type win over earlier ones.
            var descriptor = Descriptors(serviceType).LastOrDefault();
            // A Scoped registration returns null here and skips the direct-construction fallback
            // below.
            if (descriptor != null) return Create(descriptor);
            if (serviceType.IsClass && !serviceType.IsAbstract && serviceType != typeof(string)) return Create(serviceType);
            return null;
        }

        /// <summary>
        /// 按注册顺序取得一个服务类型的所有实现。
        /// </summary>
        public IEnumerable<T> GetServices<T>()
        {
            // Scoped registrations produce null and are filtered out, so only transient
            // implementations are returned.
            return Descriptors(typeof(T)).Select(Create).Where(p => p != null).Cast<T>().ToList();
        }

        private List<DependencyDescriptor> Descriptors(Type serviceType)
        {
            lock (_descriptors) return _descriptors.Where(p => p.ServiceType == serviceType).ToList();
        }

        private object Create(DependencyDescriptor descriptor)
        {
            if (descriptor.Lifetime == DependencyLifetime.Scoped) return null;
            return Create(descriptor.ImplementationType);
        }

        private object Create(Type type)
        {
            var ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(p => p.GetParameters().Length).FirstOrDefault();
            // With no public constructor, a non-public parameterless one is tried.
            if (ctor == null) return Activator.CreateInstance(type, true);
            var args = ctor.GetParameters().Select(p => TryGetService(p.ParameterType)).ToArray();
            return ctor.Invoke(args);
        }

        private object TryGetService(Type type)
        {
            if (_scoped.Value.TryGetValue(type, out object value)) return value;
            // A null for a value-type parameter makes ConstructorInfo.Invoke pass that type's
            // default, for example 0 for int.
            if (type.IsValueType || type == typeof(string)) return null;
            return GetService(type);
        }
    }
}
