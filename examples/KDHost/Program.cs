/*
 * Checks that the database, from the first argument or else KINGDEE_DB, is an existing file, then
 * reads standard input to its end, one request per line. Each line is split into action, query
 * string and JSON body and gets a fresh HttpContext for its URL. It is then passed with the one
 * shared KDServiceContext to the NewCode service, and the serialized result goes out as a single
 * line.
 */
using System;
using System.IO;
using System.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.K3.BD.NewCode.Core.Internal;
using Kingdee.K3.BD.NewCode.Extension.Web;

namespace KDHost
{
    /// <summary>
    /// 示例宿主：扮演金蝶云星空的 Web 服务框架。整个运行保持一个会话；从标准输入每行读一个请求
    /// "&lt;action&gt;[?query] &lt;json&gt;"，以服务名 NewCode 调用入口，把结果按一行 JSON 输出。
    /// 数据库为第一个参数或环境变量 KINGDEE_DB。
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Writing the argument into KINGDEE_DB overrides any inherited value, so the check
            // below reads the same path.
            if (args.Length > 0) Environment.SetEnvironmentVariable("KINGDEE_DB", args[0]);
            var db = Environment.GetEnvironmentVariable("KINGDEE_DB");
            if (string.IsNullOrWhiteSpace(db) || !File.Exists(db))
            {
                Console.Error.WriteLine("usage: KDHost <database>  (or set KINGDEE_DB to an existing SQLite file)");
                return 1;
            }
            var session = new KDServiceContext();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Example: Save?x=1 {"a":1} gives action Save, query x=1 and body {"a":1}; a line
                // with no space gets an empty body.
                var space = line.IndexOf(' ');
                var target = space < 0 ? line : line.Substring(0, space);
                var json = space < 0 ? "" : line.Substring(space + 1).Trim();
                var mark = target.IndexOf('?');
                var action = mark < 0 ? target : target.Substring(0, mark);
                var query = mark < 0 ? "" : target.Substring(mark + 1);
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/NewCode/" + action, query), new HttpResponse(TextWriter.Null));
                var result = KDServiceHost.Invoke(session, "NewCode", action, json);
                Console.WriteLine(JsonConvert.Serialize(result));
            }
            return 0;
        }
    }
}
