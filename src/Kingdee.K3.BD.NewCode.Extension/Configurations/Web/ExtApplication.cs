/*
 * Runs configuration scripts with IronPython against one application object. load takes a file
 * name relative to root and executes that file at most once per name. Each run gets a fresh scope
 * in which the application is visible as app, so a script can register services and actions
 * through services and can call load for further files.
 */
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Microsoft.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Extension.Configurations.Web
{
    public class ExtApplication
    {
        public string root { get; }
        public ExtServiceContainer services { get; }
        private readonly List<string> _files;
        private readonly ScriptEngine _engine;
        public ExtApplication(string root)
        {
            // Guarantees a trailing separator so that root + fileName forms a path, e.g. C:\site
            // becomes C:\site\ while C:\site\ stays as it is.
            this.root = root.EndsWith(Path.DirectorySeparatorChar.ToString())?root:(root + Path.DirectorySeparatorChar);
            this.services = new ExtServiceContainer();
            this._files = new List<string>();

            this._engine = IronPython.Hosting.Python.CreateEngine();
        }

        public void load(string fileName)
        {
            if (!_files.Contains(fileName))
            {
                // The name is recorded before the existence check, so a missing file is never
                // retried, and a script that loads its own name again returns at once instead of
                // recursing.
                this._files.Add(fileName);

                FileInfo fi = new FileInfo(root + fileName);
                if (fi.Exists)
                {
                    var scriptSource = _engine.CreateScriptSourceFromFile(fi.FullName);
                    var compiledCode = scriptSource.Compile();
                    var scriptScope = _engine.CreateScope();
                    scriptScope.SetVariable("app", this);
                    compiledCode.Execute(scriptScope);
                }
            }
        }
    }
}
