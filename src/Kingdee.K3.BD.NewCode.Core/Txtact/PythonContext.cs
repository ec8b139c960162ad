/*
 * Runs IronPython script text as a TxtactScript. PythonContext registers PythonCompiled as the
 * TxtactCompiled that a script resolves, so TxtactScript.Compile creates a PythonCompiled. Its
 * Compile turns the content into engine code, and its Execute runs that code against the script's
 * variables. Compiled code is kept process-wide in a static dictionary keyed by Section and Name,
 * and is reused while both Timestamp and Content match the cached entry. A null Name skips the
 * cache entirely.
 */
using System;
using System.Collections.Concurrent;
using IronPython.Hosting;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Microsoft.Scripting.Hosting;

namespace Kingdee.K3.BD.NewCode.Core.Txtact
{
    /// <summary>
    /// Python（IronPython）脚本：按 Section 与 Name 编译一次，Timestamp（或内容）变化时重新编译。
    /// </summary>
    public class PythonContext : TxtactContext
    {
        public string Section { get; set; }

        public string Name { get; set; }

        public long Timestamp { get; set; }

        protected override void Configration(TxtactScript script)
        {
            // Registers PythonCompiled as the implementation resolved for TxtactCompiled, so every
            // script built on this context compiles and runs as Python.
            script.Dependencies.Add(DependencyDescriptor.Transient<TxtactCompiled, PythonCompiled>());
        }
    }

    public class PythonCompiled : TxtactCompiled
    {
        /// <summary>
        /// One engine is shared by every PythonCompiled instance and thread, so assemblies loaded
        /// in CreateEngine are visible to all scripts.
        /// </summary>
        private static readonly ScriptEngine _engine = CreateEngine();

        /// <summary>
        /// Each value holds the timestamp, the source text and the compiled code. Entries are
        /// overwritten on recompile but never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<long, string, CompiledCode>> _codes = new ConcurrentDictionary<string, Tuple<long, string, CompiledCode>>();

        private CompiledCode _code;

        /// <summary>
        /// 脚本可直接 import 本程序集与宿主的命名空间。
        /// </summary>
        private static ScriptEngine CreateEngine()
        {
            var engine = Python.CreateEngine();
            engine.Runtime.LoadAssembly(typeof(PythonCompiled).Assembly);
            engine.Runtime.LoadAssembly(typeof(Kingdee.BOS.Context).Assembly);
            return engine;
        }

        protected internal override void Compile()
        {
            var context = Context as PythonContext;
            var key = context.Section + "/" + context.Name;
            // Recompiles when Name is null, the key is absent, or either Timestamp or Content
            // differs. Example: Section "a", Name "b", Timestamp 5 reuses the cached entry under
            // "a/b"; Timestamp 6 compiles again and overwrites it.
            if (context.Name == null || !_codes.TryGetValue(key, out var item) || item.Item1 != context.Timestamp || item.Item2 != context.Content)
            {
                // Null content is compiled as empty source. Two threads missing the cache at once
                // each compile, and the last write to the dictionary stays.
                item = Tuple.Create(context.Timestamp, context.Content, _engine.CreateScriptSourceFromString(context.Content ?? "").Compile());
                if (context.Name != null) _codes[key] = item;
            }
            // Execute relies on this field, so Compile must run first.
            _code = item.Item3;
        }

        /// <summary>
        /// 在脚本变量中执行，返回表达式脚本的值，否则为 null。
        /// </summary>
        public override object Execute()
        {
            // A fresh scope per run means variables the script assigns are neither kept for the
            // next run nor copied back into the TxtactScope.
            var scope = _engine.CreateScope();
            foreach (var name in Scope.Names) scope.SetVariable(name, Scope.GetVariable(name));
            return _code.Execute(scope);
        }
    }
}
