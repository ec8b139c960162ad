/*
 * Runs IronPython scripts against a source string and returns their results as strings. A single
 * engine is shared by all calls. The static constructor registers the builtin functions of BASIC
 * and STRING on it once, so scripts can call them without importing anything. Each Execute call
 * builds a fresh scope that holds the source wrapped in STRING, then compiles the script text and
 * runs it there.
 */
using System;
using System.Collections.Generic;
using IronPython.Hosting;
using IronPython.Runtime;
using Kingdee.K3.BD.NewCode.Core.Reflection;
using Kingdee.K3.BD.NewCode.Core.Scriptics.Modules;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Hosting.Providers;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
	/// <summary>
	/// 解析脚本操作器
	/// </summary>
	public class ParsingScriptAccessor
	{
		static ScriptEngine _engine;
		static PythonContext _context;
		static ParsingScriptAccessor()
		{
			_engine = Python.CreateEngine();
			_context = HostingHelpers.GetLanguageContext(_engine) as PythonContext;
			BuiltinModule(typeof(BASIC));
			BuiltinModule(typeof(STRING));
        }

		private static void BuiltinModule(Type type)
        {
			// CreateBuiltinModule is reached by name through ReflectObject; a null result throws
			// inside the static constructor, so the type can't be initialized.
			var module = new ReflectObject(_context.GetType(), _context).Invoke("CreateBuiltinModule", type.Name, type) as PythonModule;
			if (module == null)
            {
				throw new InvalidOperationException();
            }

			var scope = _engine.GetBuiltinModule();
			foreach(var func in module.Get__dict__())
            {
				// Only builtin functions are copied into the engine's builtin scope; other module
				// members are skipped.
				if(func.Value is IronPython.Runtime.Types.BuiltinFunction)
                {
					scope.SetVariable(func.Key.ToString(), func.Value);
                }
            }
		}

		static ScriptScope CreateScope(String alias, String source)
		{
			var scope = _engine.CreateScope();
			scope.SetVariable(alias, new STRING(source));
			// The source is bound twice, under the caller's alias and under __STRING__, as two
			// separate STRING objects.
			scope.SetVariable("__STRING__", new STRING(source));
			return scope;
		}
		
		/// <summary>
		/// 执行脚本
		/// </summary>
		/// <param name="alias">别名</param>
		/// <param name="source">源</param>
		/// <param name="script">脚本</param>
		/// <returns>结果</returns>
		public static String Execute(String alias, String source, String script)
        {
			var scope = CreateScope(alias, source);
			object result = _engine.CreateScriptSourceFromString(script).Compile().Execute(scope);
			return result.NoneStr();
		}

		/// <summary>
		/// 执行脚本
		/// </summary>
		/// <param name="alias">别名</param>
		/// <param name="source">源</param>
		/// <param name="scripts">脚本</param>
		/// <returns>结果</returns>
		public static Dictionary<String, String> Execute(String alias, String source, Dictionary<String, String> scripts)
		{
			var ret = new Dictionary<String, String>();
			var scope = CreateScope(alias, source);
			// All scripts share one scope, so names set by an earlier script are visible to later
			// ones in the dictionary's enumeration order; an exception stops the loop and no
			// results are returned.
			foreach (var i in scripts)
			{
				object result = _engine.CreateScriptSourceFromString(i.Value).Compile().Execute(scope);
				ret.Add(i.Key, result.NoneStr());
			}
			return ret;
		}
	}
}
