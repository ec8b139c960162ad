/*
 * On first use of the class, builds one shared ExtApplication rooted at the app domain's private
 * search path, or at its base directory when that path is null, and loads the configuration file
 * through it. Initialization is empty, so calling it only forces this static setup to run.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Extension.Configurations.Web;
using System;
using System.IO;
using System.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Configurations
{
    static class Configuration
    {
        public static ExtApplication Web;
        private static readonly string CONFIGURATION_FILENAME;

        static Configuration()
        {
            CONFIGURATION_FILENAME = "Kingdee.K3.BD.NewCode.Configuration.dll";

            var di = Directory.CreateDirectory((AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory));
            Configuration.Web = new ExtApplication(di.FullName);
            Configuration.Web.load(CONFIGURATION_FILENAME);
        }

        public static void Initialization()
        {
        }
    }
}
