// Stand-in for the platform's shared business services (depot check, closing, price refresh), which
// can't be had here: the members the business layer calls, on the tables of stubs/platform.sql.
using System;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{
    public class DSFormPublic
    {
        /// <summary>
        /// True when the depot is a warehouse, false when it is a store (or unknown).
        /// </summary>
        public bool CheckDepotForStore(DbFactory db, string depot_id)
        {
            return !db.GetDataObject("SELECT id FROM sys_depot WHERE id = @depot_id AND store = 0", new { depot_id }).IsEmpty();
        }
    }
}

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormSureDomain
    {
        private readonly DbFactory db;

        public BLFormSureDomain(CloudDataEntity param, DbFactory db)
        {
            this.db = db;
        }

        public void OvSureQuota(string id, DateTime date)
        {
            OvSure("u_quota", id, date);
        }

        public void OvSureMoveplan(string id, DateTime date)
        {
            OvSure("u_moveplan", id, date);
        }

        public void OvSureMsellplan(string id, DateTime date)
        {
            OvSure("u_moveplan", id, date);
        }

        private void OvSure(string table, string id, DateTime date)
        {
            db.Execute("UPDATE " + table + " SET ov_sure = 1, ov_date = @date WHERE id = @id", new { id, date });
        }
    }
}

namespace Cloud.Public.BusinessLogic.refbill
{
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudDataEntity param)
        {
        }

        /// <summary>
        /// Sets j_price of the bill's style and SKU lines from the style price list sys_styleprice.
        /// </summary>
        public void RefreshPricePublic(DbFactory db, string id, int formType)
        {
            string table = formType == (int)EnumFormType.u_moveplanM ? "u_moveplan" : ((EnumFormType)formType).ToString();
            db.Execute("UPDATE " + table + "style st JOIN sys_styleprice p ON p.style_id = st.style_id SET st.j_price = p.j_price WHERE st.ref_id = @id", new { id });
            db.Execute("UPDATE " + table + "sub s JOIN " + table + "style st ON st.id = s.style_ref_id JOIN sys_styleprice p ON p.style_id = st.style_id " +
                "SET s.j_price = p.j_price WHERE s.ref_id = @id", new { id });
        }
    }
}
