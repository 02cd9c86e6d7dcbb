/*
 * Drives the business methods against the database and checks the rows they leave behind. Each
 * test makes source bills with TestData.Source and calls a method through Call with name=value
 * request values. It then reads the generated bill back by the source code. Together the tests
 * cover the single and batch paths, the depot checks that refuse a bill, and that a refused or
 * failed source leaves no bill and no cancel flag.
 */
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Xunit;
using static GALRIVIA.Lanvavex.Tests.TestData;

namespace GALRIVIA.Lanvavex.Tests
{
    public class BusinessTests
    {
        [Fact]
        public void Addbusiness_makes_an_allocation_order_and_picks_the_notice_region()
        {
            string quota = Source("配货单");
            CloudDataEntity result = Call(b => b.Addbusiness(), "code=" + quota);

            DbObject bill = Bill("u_quota", quota);
            Assert.Equal("禾木配货单[" + bill.GetString("code") + "]生成成功!", result.MessageInfo);
            Assert.StartsWith("PH", bill.GetString("code"));
            // The expected 6 and 3 rest on the lines Source writes by default: nums summed from
            // the SKU lines, and the SKU lines linked to a style row.
            Assert.Equal(6, bill.GetInt32("nums"));
            Assert.Equal(3, Count("SELECT COUNT(*) AS n FROM u_quotasub WHERE ref_id = @id AND style_ref_id IS NOT NULL", new { id = bill.GetString("id") }));
            // Written as 99m so it equals the decimal value read back from j_price.
            Assert.Equal(99m, Row("SELECT j_price FROM u_quotastyle WHERE ref_id = @id AND style_id = 'ST01'", new { id = bill.GetString("id") }).GetValue("j_price"));
            Assert.Equal(1, Count("SELECT cancel AS n FROM fdz_businessbillmain WHERE code = @quota", new { quota }));

            string same = Source("调拨通知单", "W01", "W02");
            Assert.True(Call(b => b.Addbusiness(), "code=" + same).Success);
            DbObject samePlan = Bill("u_moveplan", same);
            // Both depots are warehouses with the same merchant, so this gives a same-region plan
            // with chtype 0 and code DT; the same call with merchant M02 gives chtype 1 and code
            // KT.
            Assert.Equal(0, samePlan.GetInt32("chtype"));
            Assert.StartsWith("DT", samePlan.GetString("code"));

            string cross = Source("调拨通知单", "W01", "W02", merchant: "M02");
            Assert.Equal("禾木跨区调拨通知单", Call(b => b.Addbusiness(), "code=" + cross).MessageInfo.Split('[')[0]);
            DbObject crossPlan = Bill("u_moveplan", cross);
            Assert.Equal(1, crossPlan.GetInt32("chtype"));
            Assert.StartsWith("KT", crossPlan.GetString("code"));
        }

        [Fact]
        public void Addbusiness_refuses_an_allocation_order_from_a_store_or_to_a_warehouse()
        {
            // S01 to S01 is refused on the sending depot, so the receiving check is never reached
            // for it; W01 to W02 passes that check and fails on the receiving depot.
            string fromStore = Source("配货单", "S01", "S01");
            Assert.Equal("配货单发货地不能为店铺！", Call(b => b.Addbusiness(), "code=" + fromStore).MessageInfo);
            string toWarehouse = Source("配货单", "W01", "W02");
            Assert.Equal("配货单收货地不能为仓库！", Call(b => b.Addbusiness(), "code=" + toWarehouse).MessageInfo);

            // A refused bill must leave nothing behind: no u_quota row, and the source still has
            // cancel = 0.
            foreach (string code in new[] { fromStore, toWarehouse })
            {
                Assert.True(Bill("u_quota", code).IsEmpty());
                Assert.Equal(0, Count("SELECT cancel AS n FROM fdz_businessbillmain WHERE code = @code", new { code }));
            }
        }

        [Fact]
        public void AddBatchbusiness_makes_the_three_kinds_and_rolls_back_a_source_without_sku_lines()
        {
            string quota = Source("配货单");
            string same = Source("同区调拨通知单", "W01", "W02");
            string cross = Source("跨区调拨通知单", "W01", "W02", merchant: "M02");
            string noSkus = Source("配货单", skus: false);

            // noSkus sits second in the list, so the test shows that its failure rolls back only
            // its own bill and the sources after it are still made.
            CloudDataEntity result = Call(b => b.AddBatchbusiness(), "codedata=" + string.Join(",", quota, noSkus, same, cross));

            Assert.True(result.Success, result.MessageInfo);
            DbObject quotaBill = Bill("u_quota", quota);
            DbObject sameBill = Bill("u_moveplan", same);
            DbObject crossBill = Bill("u_moveplan", cross);
            Assert.Equal(0, sameBill.GetInt32("chtype"));
            Assert.Equal(1, crossBill.GetInt32("chtype"));
            foreach (DbObject bill in new[] { quotaBill, sameBill, crossBill })
            {
                Assert.Equal(6, bill.GetInt32("nums"));
                // Each bill that is made gets one api_log row with status 1 under its new code,
                // while the failed source gets status -1 under its source code.
                Assert.Equal(1, Count("SELECT status AS n FROM api_log WHERE ApiCode = @code", new { code = bill.GetString("code") }));
            }
            Assert.True(Bill("u_quota", noSkus).IsEmpty());
            Assert.Equal(-1, Count("SELECT status AS n FROM api_log WHERE ApiCode = @noSkus", new { noSkus }));
            Assert.Equal(0, Count("SELECT cancel AS n FROM fdz_businessbillmain WHERE code = @noSkus", new { noSkus }));
        }
    }
}
