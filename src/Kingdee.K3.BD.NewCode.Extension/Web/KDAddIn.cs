/*
 * Hooks into the HTTP service lifecycle. On start, it reads configuration and registers every
 * configured action for the service as a Component. When the extension is enabled and a Context is
 * in scope, the scoped hooks log the start and end of each request. The actuator hooks look up
 * BEFORE_INVOKE and AFTER_INVOKE methods for wildcard patterns of the action name and run them
 * through SynchronizationActuator. Running a hook swaps the scoped HttpMethod, so each actuator
 * hook sets the original action back afterwards.
 */
using Kingdee.K3.BD.NewCode.Extension.Configurations;
using kd = Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.Web.Actuators;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Core.Web.Internal;
using System;
using System.Linq;
using System.Collections.Generic;
using Kingdee.K3.BD.NewCode.Core.Internal;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDAddIn : HttpEvent
    {
        Log log = new Log("KDAddIn");
        public override void OnStart(HttpService service)
        {
            log.d(() => { return "KDAddIn.OnStart " + service.Name; });

            // Configuration is initialised before it is read. The service name must have an entry,
            // because extService is dereferenced without a null check.
            Configuration.Initialization();
            var name = service.Name;
            var extService = Configuration.Web.services.get(name);

            if (extService.actions.Count > 0)
            {
                foreach (var action in extService.actions)
                {                   
                    log.d(() => { return "KDAddIn Action=" + action; });
                    service.Actions.Register(new Component(action));
                }
            }
            else
            {
                log.d(() => { return "KDAddIn Empty"; });
            }
        }

        /// <summary>
        /// Each hook does nothing when the extension is off or no Context has been scoped.
        /// </summary>
        public override void BeforeInvokeScoped(HttpService service, HttpMethod action, IRequestContext req)
        {
            if (service.Environments.IsUseKingdeeExtension())
            {
                kd.Context context = service.Dependencies.GetService<kd.Context>();
                if (null == context) { return;  }

                KDLogger.PrintStart(service, context, action, req);
            }
        }

        public override void AfterInvokeScoped(HttpService service, HttpMethod action, IRequestContext req, ReturnResult result)
        {
            if (service.Environments.IsUseKingdeeExtension())
            {
                kd.Context context = service.Dependencies.GetService<kd.Context>();
                if (null == context) { return; }

                KDLogger.PrintEnd(service, context, action, req, result);
            }
        }

        public override void BeforeInvokeActuator(HttpService service, HttpMethod action, IRequestContext req)
        {
            if (service.Environments.IsUseKingdeeExtension())
            {
                kd.Context context = service.Dependencies.GetService<kd.Context>();
                if (null == context) { return; }

                // Hook names are looked up for every pattern the action name falls under.
                List<string> spliter = Spliter(action.Name); //CONTROLLER.QUERY,CONTROLLER.*  
                List<HttpMethod> methods = KDMethodCreator.GetMethod(context, "BEFORE_INVOKE", spliter.ToArray());
                if (null != methods && methods.Count > 0)
                {
                    // Before-hooks run from the broadest pattern to the exact name. For each
                    // pattern, the first method whose name matches, ignoring case, is used.
                    foreach (string item in spliter)
                    {
                        HttpMethod m = methods.FirstOrDefault(p => string.Equals(p.Name, item, StringComparison.OrdinalIgnoreCase));
                        if (null != m)
                        {
                            Invoke(service, m);
                        }
                    }                     
                }
                // Invoke leaves the hook method in scope, so the original action is scoped again
                // here.
                service.Dependencies.Scoped<HttpMethod>(action);
            }
        }

        public override ReturnResult AfterInvokeActuator(HttpService service, HttpMethod action, IRequestContext req, ReturnResult result)
        {
            if (service.Environments.IsUseKingdeeExtension())
            {
                kd.Context context = service.Dependencies.GetService<kd.Context>();
                if (null == context) { return result; }

                List<string> spliter = Spliter(action.Name); //CONTROLLER.QUERY,CONTROLLER.* 
                List<HttpMethod> methods = KDMethodCreator.GetMethod(context, "AFTER_INVOKE", spliter.ToArray());
                if (null != methods && methods.Count > 0)
                {
                    // After-hooks run in reverse order, from the exact name out to "*".
                    spliter.Reverse();
                    foreach (string item in spliter)
                    {
                        HttpMethod m = methods.FirstOrDefault(p => string.Equals(p.Name, item, StringComparison.OrdinalIgnoreCase));
                        if (null != m)
                        {
                            result = Invoke(service, m);
                            // Each hook's result replaces the one returned and is also registered
                            // as the scoped ReturnResult.
                            service.Dependencies.Scoped<ReturnResult>(result);
                        }
                    }                     
                }
                service.Dependencies.Scoped<HttpMethod>(action);
            }
            return result; 
        }

        /// <summary>
        /// Scopes the hook method before resolving the actuator. A standard result whose Result is
        /// false becomes an exception carrying its Message, which stops the remaining hooks.
        /// </summary>
        private ReturnResult Invoke(HttpService service, HttpMethod method)
        {
            service.Dependencies.Scoped<HttpMethod>(method);
            var actuator = service.Dependencies.GetService<SynchronizationActuator>();
            var result = actuator.Execute(method);
            if(result is IStandardResult)
            {
                IStandardResult @return = result as IStandardResult;
                if (false == @return.Result)
                {
                    throw new Exception(@return.Message);
                }
            }      
            return result;
        }

        /// <summary>
        /// Builds the wildcard patterns for a dotted name, from broadest to exact. For "A.B.C",
        /// index -1 gives "*", then index 1 gives "A.*" and index 3 gives "A.B.*", then the search
        /// fails and the loop stops. The exact name is added last, giving "*", "A.*", "A.B.*",
        /// "A.B.C". A name with no dot gives "*" and the name.
        /// </summary>
        private List<string> Spliter(string name)
        {
            int index = -1;
            var result = new List<string>() ;
            while(true)
            {
                result.Add(name.Substring(0, index + 1) + "*");
                index = name.IndexOf('.', index + 1);
                if (index < 0) break;
            }
            result.Add(name);
            return result;
        }
    }

 
}
