/*
 * Describes one registration: the service type asked for, the type built for it, and its lifetime.
 * The constructor requires a service type, and when no implementation is given the service type
 * itself is built. The Transient helpers create transient registrations, and the generic
 * constraint makes the implementation assignable to the service at compile time. A Scoped
 * registration only marks the type, because the container returns null for it and uses values set
 * per thread instead.
 */
using System;

namespace Kingdee.K3.BD.NewCode.Core.DependencyInjection
{
    /// <summary>
    /// 生命周期
    /// </summary>
    public enum DependencyLifetime
    {
        /// <summary>每次获取都新建</summary>
        Transient,
        /// <summary>请求范围内的值（由 DependencyContainer.Scoped 设置）</summary>
        Scoped,
    }

    /// <summary>
    /// 依赖注册项
    /// </summary>
    public class DependencyDescriptor
    {
        public Type ServiceType { get; private set; }

        public Type ImplementationType { get; private set; }

        public DependencyLifetime Lifetime { get; private set; }

        public DependencyDescriptor(Type serviceType, Type implementationType, DependencyLifetime lifetime)
        {
            ServiceType = serviceType ?? throw new ArgumentNullException(nameof(serviceType));
            // A null implementation means the service type is constructed itself.
            ImplementationType = implementationType ?? serviceType;
            Lifetime = lifetime;
        }

        public static DependencyDescriptor Transient<TService, TImplementation>() where TImplementation : TService
        {
            return new DependencyDescriptor(typeof(TService), typeof(TImplementation), DependencyLifetime.Transient);
        }

        public static DependencyDescriptor Transient<TService>()
        {
            return new DependencyDescriptor(typeof(TService), typeof(TService), DependencyLifetime.Transient);
        }

        public static DependencyDescriptor Scoped<TService>()
        {
            return new DependencyDescriptor(typeof(TService), typeof(TService), DependencyLifetime.Scoped);
        }
    }
}
