/*
 * Static entry point for reading major parameters: each call builds a new adapter for the section
 * and forwards the key and optional object id to its Get.
 */
using System;
using Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    public class MajorParamAccessor {
        public static T Get<T>(Context context, MajorSection section, string keyId, object objectId) {
            return Create(context, section).Get<T>(keyId, objectId);
        }

        public static T Get<T>(Context context, MajorSection section, string keyId) {
            return Create(context, section).Get<T>(keyId);
        }

        /// <summary>
        /// Only GR and SC get adapters; any other section, including PT, throws
        /// NotSupportedException. The caches live in static containers, so a new adapter per call
        /// still shares them.
        /// </summary>
        private static MajorParamAdapter Create(Context context, MajorSection section) {
            switch (section) {
                case MajorSection.GR:
                    return new MajorGenerParamAdapter(context);

                case MajorSection.SC:
                    return new MajorScanParamAdapter(context);

                default:
                    throw new NotSupportedException();
            }
        }
    }
}
