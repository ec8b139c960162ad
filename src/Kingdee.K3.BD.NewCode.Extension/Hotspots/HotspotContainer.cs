/*
 * Dispatches named extension events to the components bound to them in database tables. Raise
 * wraps the parameters and an optional starting result in a HotspotEvent. Invoke then looks up the
 * component names for that event id, resolves each one to a HotspotAction through a shared
 * DependencyContainer, and calls them in table order on the same event object, so later handlers
 * see any Result or Cancel that earlier ones set. The event-to-component list is read once and
 * kept in the cache that KCache.Thread returns.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using BOS = Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Extension.Hotspots
{
    public abstract class HotspotAction
    {
        public abstract void Invoke(HotspotEvent param);
    }

    public class HotspotContainer
    {
        /// <summary>
        /// One static container is shared by every event and every caller, and it resolves each
        /// component prototype to an action instance.
        /// </summary>
        private static readonly DependencyContainer Dependencies = new DependencyContainer();
        
        public static HotspotEvent Raise(BOS.Context context,string eventId,IDictionary<string,object> parms)
        {
            var evt = new HotspotEvent(context, eventId, new KeyValueContainer(parms), null);
            Invoke(evt);
            return evt;
        }
        /// <summary>
        /// The caller's result seeds evt.Result, and whatever the handlers leave there is written
        /// back through the ref parameter.
        /// </summary>
        public static HotspotEvent Raise(BOS.Context context, string eventId, IDictionary<string, object> parms, ref object result)
        {
            var evt = new HotspotEvent(context, eventId, new KeyValueContainer(parms), result);
            Invoke(evt);
            result = evt.Result;
            return evt;
        }
        public static HotspotEvent Raise<T>(BOS.Context context,string eventId,IDictionary<string,object> parms, ref T result)
        {
            var evt = new HotspotEvent(context, eventId, new KeyValueContainer(parms), result);
            Invoke(evt);
            // The cast fails with an exception if a handler stores a value that is not a T, or if
            // T is a value type and Result ends up null.
            result = (T)evt.Result;
            return evt;
        }

        /// <summary>
        /// Matches the event id exactly and keeps list order: NCGD rows come first, then BRC rows,
        /// so a component listed in both tables runs twice.
        /// </summary>
        public static List<string> GetComponents(BOS.Context context, string eventId)
        {
            return FindComponent(context).Where(p => p.Event == eventId).Select(p => p.Component).ToList();
        }

        #region AddIn
        class AddIn
        {
            public string Event { get; set; }
            public string Component { get; set; }
        }

        /// <summary>
        /// Each table is queried only if it exists, so a database without one of them simply
        /// contributes no rows. Even an empty list is cached, because only null triggers a reload.
        /// </summary>
        private static List<AddIn> FindComponent(BOS.Context context)
        {
            var thread = KCache.Thread();
            var value = thread.Get<List<AddIn>>("HotspotContainer/AddIn");
            if (value != null)
            {
                return value;
            }

            var enabledTableBrc = KSql.IsExistsTableCache(context, "T_BD_BRC_ADDIN_HOTSPOTS");
            var enabledTableNcgd = KSql.IsExistsTableCache(context, "T_FENNORO_NCGD_HOTSPOTSET");

            value = new List<AddIn>();

            if (enabledTableNcgd)
            {
                // Only rows with status 1 are read, and FNUMBER is aliased to FEVENT so both
                // queries map into AddIn the same way.
                var execSql = string.Format(@"SELECT FNUMBER AS FEVENT, FCOMPONENT FROM T_FENNORO_NCGD_HOTSPOTSET WHERE FSTATUS = '1' ORDER BY FINDEX");

                foreach (var dynObj in KSql.ExecuteDynamicObject(context, execSql))
                {
                    value.Add(new AddIn
                    {
                        Event = dynObj.Get<string>("FEVENT"),
                        Component = dynObj.Get<string>("FCOMPONENT"),
                    });
                }
            }

            if (enabledTableBrc)
            {
                // Only BRC rows with type id 0 are read, ordered by FINDEX like the NCGD rows.
                var execSql = string.Format(@"SELECT FEVENT, FCOMPONENT FROM T_BD_BRC_ADDIN_HOTSPOTS WHERE FTYPEID = 0 ORDER BY FINDEX");

                foreach (var dynObj in KSql.ExecuteDynamicObject(context, execSql))
                {
                    value.Add(new AddIn
                    {
                        Event = dynObj.Get<string>("FEVENT"),
                        Component = dynObj.Get<string>("FCOMPONENT"),
                    });
                }
            }

            thread.Set("HotspotContainer/AddIn", value);
            return value;
        }
        #endregion
        #region Invoke
        public static void Invoke(HotspotEvent evt)
        {
            var components = HotspotContainer.GetComponents(evt.Context, evt.Id);
            if (components != null && components.Count > 0)
            {
                foreach (var component in components)
                {
                    Invoke(component, evt);
                }
            }
        }
        /// <summary>
        /// The component string is parsed into a Component, and its Prototype is resolved. If that
        /// does not yield a HotspotAction, the component is skipped silently.
        /// </summary>
        private static void Invoke(string addin, HotspotEvent evt)
        {
            var component = new Component(addin);
            var action = Dependencies.GetService(component.Prototype) as HotspotAction;
            if (action != null)
            {
                // The finally block disposes a disposable action even when Invoke throws, but the
                // exception still propagates and stops the remaining components.
                try
                {
                    action.Invoke(evt);
                }
                finally
                {
                    if (action is IDisposable)
                    {
                        (action as IDisposable).Dispose();
                    }
                }
            }
        }
        #endregion
    }
}
