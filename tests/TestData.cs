/*
 * Builds source bills in the fdz_ tables, calls a business method the way the host would, and
 * reads the resulting rows for the tests. Every database read or write here opens and disposes its
 * own DbBase. The static constructor seeds depots and one style price before any helper first
 * runs.
 */
using System;
using Cloud.Public;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using GALRIVIA.Lanvavex.BusinessLogic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALRIVIA.Lanvavex.Tests
{
    /// <summary>
    /// Source bills as the mini-program writes them, the host's call, and reads of the database after.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// Runs once, before any TestData member is first used. INSERT IGNORE lets the seeds
        /// coexist with rows left from earlier runs. W01 and W02 have store 0 and S01 has store 1,
        /// which is how the tests tell warehouses from stores; only ST01 gets a price.
        /// </summary>
        static TestData()
        {
            Exec("INSERT IGNORE INTO sys_depot (id, name, store) VALUES ('W01', '总仓', 0), ('W02', '分仓', 0), ('S01', '一店', 1)");
            Exec("INSERT IGNORE INTO sys_styleprice (style_id, j_price) VALUES ('ST01', 99)");
        }

        public static string NewCode()
        {
            // Builds the code from T plus 12 hex digits of a new GUID, so each source and box gets
            // a fresh code that other tests' rows won't match.
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A source bill whose styles ST01, ST02, ... each have one SKU line of 2 pieces, ST01 one more.
        /// </summary>
        public static string Source(string dType, string setdepot = "W01", string depot = "S01", string merchant = "M01", int styles = 2, bool skus = true)
        {
            string code = NewCode();
            // setmerchant is always M01, so passing another merchant makes a cross-merchant
            // source. distribution_user U9 is the value Ref_Add copies into ss_id.
            Exec("INSERT INTO fdz_businessbillmain (code, d_type, cr_date, setmerchant_id, setdepot_id, merchant_id, depot_id, distribution_user) " +
                "VALUES (@code, @dType, '2026-12-01 10:00:00', 'M01', @setdepot, @merchant, @depot, 'U9')", new { code, dType, setdepot, merchant, depot });
            for (int i = 1; i <= styles; i++)
            {
                // i = 1 gives ST01, and i = 10 gives ST10.
                string style = "ST" + i.ToString("00");
                Exec("INSERT INTO fdz_businessbillstyle (code, style_id, nums, j_cost, j_price, x_price) VALUES (@code, @style, 2, 40, 80, 159)", new { code, style });
                if (skus)
                {
                    Exec("INSERT INTO fdz_businessbillsub (code, style_id, clothing_id, qty_realistic, j_cost, j_price, x_price) " +
                        "VALUES (@code, @style, @clothing, 2, 40, 80, 159)", new { code, style, clothing = style + "-M" });
                }
            }
            // Adds one extra line per source, ST01-L, giving ST01 two SKU lines; this line is also
            // skipped when there are no styles or no SKUs.
            if (skus && styles > 0)
            {
                Exec("INSERT INTO fdz_businessbillsub (code, style_id, clothing_id, qty_realistic, j_cost, j_price, x_price) " +
                    "VALUES (@code, 'ST01', 'ST01-L', 2, 40, 80, 159)", new { code });
            }
            return code;
        }

        /// <summary>
        /// The host's part: request values in, a public method called, its result back.
        /// </summary>
        public static CloudDataEntity Call(Func<BLLanvavexOutindentsq, CloudDataEntity> method, params string[] values)
        {
            // A new object per call keeps one call's Params out of the next.
            BLLanvavexOutindentsq business = new BLLanvavexOutindentsq();
            business.Params.Set("UserId", "U1", CloudDataType.cdString);
            // The closing and return tests expect this name in logs and in ov_mid.
            business.Params.Set("UserName", "Tom", CloudDataType.cdString);
            foreach (string value in values)
            {
                // Splits at the first '=' only, so "logistics=" sets an empty value and a JSON
                // value keeps any later '=' signs. An argument with no '=' makes Substring throw.
                int eq = value.IndexOf('=');
                business.Params.Set(value.Substring(0, eq), value.Substring(eq + 1), CloudDataType.cdString);
            }
            return method(business);
        }

        /// <summary>
        /// Ref_Add as a caller makes it: the allocation order's source row, the order's id and code.
        /// </summary>
        public static void RefAdd(string source, DbObject quota)
        {
            BLLanvavexOutindentsq business = new BLLanvavexOutindentsq();
            business.Params.Set("UserId", "U1", CloudDataType.cdString);
            // Only UserId is set here, unlike in Call.
            business.Ref_Add(Row("SELECT * FROM fdz_businessbillmain WHERE code = @source", new { source }), quota.GetString("id"), quota.GetString("code"));
        }

        public static void Exec(string sql, object param = null)
        {
            using (DbBase db = new DbBase())
            {
                db.Execute(sql, param);
            }
        }

        public static DbArray Rows(string sql, object param = null)
        {
            using (DbBase db = new DbBase())
            {
                return db.GetDataArray(sql, param);
            }
        }

        public static DbObject Row(string sql, object param = null)
        {
            using (DbBase db = new DbBase())
            {
                return db.GetDataObject(sql, param);
            }
        }

        /// <summary>
        /// The bill made from a source code, in the given table.
        /// </summary>
        public static DbObject Bill(string table, string refCode)
        {
            // Made bills point back to their source through ref_code; an empty row means no bill
            // was made.
            return Row("SELECT * FROM " + table + " WHERE ref_code = @refCode", new { refCode });
        }

        public static int Count(string sql, object param = null)
        {
            // Reads the column aliased n from the first row, so the same helper serves COUNT(*)
            // and single values such as ov_sure AS n.
            return Row(sql, param).GetInt32("n");
        }
    }
}
