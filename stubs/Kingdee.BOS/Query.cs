// Stand-in for the Kingdee K3 Cloud host: the query builder's parameter and service.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public static List<SelectorItemInfo> CreateItems(params string[] keys)
        {
            return keys.Select(p => new SelectorItemInfo(p)).ToList();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    using Kingdee.BOS.Core.SqlBuilder;

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public string OrderByClauseWihtKey { get; set; }
    }
}

