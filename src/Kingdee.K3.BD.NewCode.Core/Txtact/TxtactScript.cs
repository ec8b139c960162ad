/*
 * Defines the script pipeline. A TxtactContext holds the script text and, through Configure,
 * registers into its owning TxtactScript's container the TxtactCompiled implementation to use. The
 * TxtactScript constructor declares scoped slots for itself and its context before letting the
 * context configure. Compile fills those slots, resolves a TxtactCompiled, attaches the script and
 * calls its Compile; Execute compiles anew on every call and then runs. TxtactScope is the
 * variable store that the compiled object reaches through Script.Scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Internal;

namespace Kingdee.K3.BD.NewCode.Core.Txtact
{
    /// <summary>
    /// 脚本上下文：脚本内容，并在 Configration 中向脚本的依赖容器注册编译、解析与执行的部件。
    /// </summary>
    public abstract class TxtactContext
    {
        public string Content { get; set; }

        protected abstract void Configration(TxtactScript script);

        /// <summary>
        /// Lets TxtactScript reach the protected Configration hook from its constructor.
        /// </summary>
        internal void Configure(TxtactScript script)
        {
            Configration(script);
        }
    }

    /// <summary>
    /// 脚本变量
    /// </summary>
    public class TxtactScope
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        /// <summary>
        /// Returns a copied list, so callers may call SetVariable while iterating the names.
        /// </summary>
        public IEnumerable<string> Names => _variables.Keys.ToList();

        public void SetVariable(string name, object value)
        {
            // Setting an existing name replaces its value.
            _variables[name] = value;
        }

        public bool ContainsVariable(string name)
        {
            return _variables.ContainsKey(name);
        }

        public object GetVariable(string name)
        {
            // A missing name returns null, which looks the same as a stored null; ContainsVariable
            // tells the two apart.
            return _variables.TryGetValue(name, out object value) ? value : null;
        }

        public T GetVariable<T>(string name)
        {
            var value = GetVariable(name);
            // Values already of type T are returned as they are; anything else, including null for
            // a missing name, goes through TypeConvert.Converter.
            return value is T ? (T)value : TypeConvert.Converter<T>(value);
        }
    }

    /// <summary>
    /// 脚本
    /// </summary>
    public class TxtactScript
    {
        public TxtactContext Context { get; private set; }

        public TxtactScope Scope { get; } = new TxtactScope();

        public DependencyContainer Dependencies { get; } = new DependencyContainer();

        public TxtactScript(TxtactContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            // These declare the scoped slots only; their values are bound in Compile.
            Dependencies.Add(DependencyDescriptor.Scoped<TxtactScript>());
            Dependencies.Add(DependencyDescriptor.Scoped<TxtactContext>());
            context.Configure(this);
        }

        public TxtactCompiled Compile()
        {
            // Binds this script and its context just before resolution, so resolved parts that
            // need them can receive them.
            Dependencies.Scoped<TxtactScript>(this);
            Dependencies.Scoped<TxtactContext>(Context);
            var compiled = Dependencies.GetRequiredService<TxtactCompiled>();
            // Script must be set before compiled.Compile, because Context and Scope on the
            // compiled object read through it.
            compiled.Script = this;
            compiled.Compile();
            return compiled;
        }

        public object Execute()
        {
            // Each call resolves and compiles again. PythonCompiled offsets this with its static
            // cache when Name is set.
            return Compile().Execute();
        }
    }

    /// <summary>
    /// 编译结果
    /// </summary>
    public abstract class TxtactCompiled
    {
        public TxtactScript Script { get; internal set; }

        /// <summary>
        /// Context and Scope throw NullReferenceException until Script has been assigned.
        /// </summary>
        public TxtactContext Context => Script.Context;

        public TxtactScope Scope => Script.Scope;

        /// <summary>
        /// 按层次排列的待执行项。
        /// </summary>
        public TxtactTranslater Translater { get; } = new TxtactTranslater();

        protected internal abstract void Compile();

        public abstract object Execute();
    }

    /// <summary>
    /// 待执行项：按层次从小到大，同层按加入顺序。
    /// </summary>
    public class TxtactTranslater : IEnumerable<object>
    {
        private readonly List<KeyValuePair<int, object>> _items = new List<KeyValuePair<int, object>>();

        public void Add(int level, object item)
        {
            _items.Add(new KeyValuePair<int, object>(level, item));
        }

        public IEnumerator<object> GetEnumerator()
        {
            // Orders by level and then by insertion index. Example: Add(2,"a"), Add(1,"b"),
            // Add(2,"c") enumerates b, a, c. ToList snapshots the order, so adding during
            // enumeration does not affect a running loop.
            return _items.Select((p, i) => new { p, i }).OrderBy(x => x.p.Key).ThenBy(x => x.i).Select(x => x.p.Value).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ITxtactResolver
    {
        void Resolver(TxtactCompiled compile);
    }

    public interface ITxtactExecutor
    {
        object Execute(TxtactCompiled compile);
    }
}
