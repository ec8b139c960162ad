/*
 * Carries one hotspot call: the event id, the BOS context, the parameters, and the Cancel and
 * Result values that handlers may change and that Raise reads back.
 */
using Kingdee.K3.BD.NewCode.Core;
using BOS = Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Extension.Hotspots
{
    public class HotspotEvent
    {
        public string Id { get; private set; }
        public BOS.Context Context { get; private set; }
        public KeyValueContainer Parameters { get; private set; }
        public bool Cancel { get; set; }
        public object Result { get; set; }

        /// <summary>
        /// Starts with an empty parameter container, a null Result and Cancel set to false.
        /// </summary>
        public HotspotEvent(BOS.Context context,string eventId)
        {
            this.Id = eventId;
            this.Context = context;
            this.Parameters = new KeyValueContainer();
        }

        public HotspotEvent(BOS.Context context, string eventId, KeyValueContainer parms,object result)
        {
            this.Id = eventId;
            this.Context = context;
            // A null container is replaced with an empty one, so handlers can read Parameters
            // without checking for null.
            this.Parameters = parms ?? new KeyValueContainer();
            this.Result = result;
        }
    }
}
