/*
 * Tests that EditBusiness closes a posted bill made from a source row, and refuses bills it must
 * not close. Made builds a source row, runs the bill-making job on it and can mark the made bill
 * posted by setting sure to 1. Close then calls EditBusiness with the source code and the bill
 * type. Each check reads the database afterwards, so order matters: a bill closed once is expected
 * to refuse a second close.
 */
using System;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using GALRIVIA.Lanvavex.BusinessLogic;
using Xunit;
using static GALRIVIA.Lanvavex.Tests.TestData;

namespace GALRIVIA.Lanvavex.Tests
{
    public class CloseTests
    {
        /// <summary>
        /// A bill made by its job from a new source, posted when asked (the platform posts elsewhere).
        /// </summary>
        private static (string source, DbObject bill) Made(string dType, string table, Func<BLLanvavexOutindentsq, CloudDataEntity> job,
            bool posted, string setdepot = "W01", string depot = "S01", string merchant = "M01")
        {
            // Source writes a row under a new code, so the ref_code lookups below find only this
            // test's bill.
            string source = Source(dType, setdepot, depot, merchant);
            Call(job, "code=" + source);
            if (posted)
            {
                // Marks the made bill posted. With posted false, the bill keeps whatever sure
                // value the job wrote, and the refusal test expects that bill to be refused as
                // unposted.
                Exec("UPDATE " + table + " SET sure = 1 WHERE ref_code = @source", new { source });
            }
            // The bill is read after the update, so the returned row already shows the posted
            // flag.
            return (source, Bill(table, source));
        }

        private static CloudDataEntity Close(string source, string dType)
        {
            return Call(b => b.EditBusiness(), "code=" + source, "d_type=" + dType);
        }

        [Fact]
        public void EditBusiness_closes_posted_allocation_orders_notices_and_returns()
        {
            var (quota, quotaBill) = Made("配货单", "u_quota", b => b.Addbusiness(), true);
            string id = quotaBill.GetString("id");

            // The success message embeds the bill's id, not the source code.
            Assert.Equal("单据" + id + "状态调整成功!", Close(quota, "配货单").MessageInfo);
            DbObject closed = Row("SELECT ov_sure, ov_date FROM u_quota WHERE id = @id", new { id });
            Assert.Equal(1, closed.GetInt32("ov_sure"));
            Assert.NotNull(closed.GetValue("ov_date"));
            // Counts sub lines still open; zero means closing the bill also closed every one of
            // its lines.
            Assert.Equal(0, Count("SELECT COUNT(*) AS n FROM u_quotasub WHERE ref_id = @id AND ov_sure = 0", new { id }));
            // One log row is written for the close, under the user name that Call sets.
            Assert.Equal(1, Count("SELECT COUNT(*) AS n FROM sys_billlog WHERE bill_id = @id AND form_type = 1021001 AND user_name = 'Tom'", new { id }));
            // A second close of the same source must be refused once ov_sure is 1.
            Assert.Equal("单据已结案，不允许此操作！", Close(quota, "配货单").MessageInfo);

            // M02 differs from the setmerchant M01 that Source always writes, so the loop covers a
            // transfer within one merchant and one across merchants.
            foreach (string merchant in new[] { "M01", "M02" })
            {
                var (plan, planBill) = Made("调拨通知单", "u_moveplan", b => b.Addbusiness(), true, "W01", "W02", merchant);
                Assert.True(Close(plan, "调拨通知单").Success);
                Assert.Equal(1, Count("SELECT ov_sure AS n FROM u_moveplan WHERE id = @id", new { id = planBill.GetString("id") }));
            }

            var (back, backBill) = Made("退货申请单", "u_outindentsq", b => b.Addoutindentsq(), true, "W02", "W01");
            Assert.True(Close(back, "退货申请单").Success);
            DbObject backClosed = Row("SELECT * FROM u_outindentsq WHERE id = @id", new { id = backBill.GetString("id") });
            Assert.Equal(1, backClosed.GetInt32("ov_sure"));
            Assert.Equal("Tom", backClosed.GetString("ov_mid"));
            Assert.NotNull(backClosed.GetValue("ov_mdate"));
        }

        [Fact]
        public void EditBusiness_refuses_unknown_unmade_unposted_and_unfinished_bills()
        {
            // The refusals run in this order: a code with no source row, then a source row with no
            // made bill, then a made bill that was never posted.
            Assert.Equal("无此单数据！", Close(NewCode(), "配货单").MessageInfo);
            Assert.Equal("查询不到此单!", Close(Source("配货单"), "配货单").MessageInfo);
            var (unposted, _) = Made("配货单", "u_quota", b => b.Addbusiness(), false);
            Assert.Equal("单据没有登帐，不允许此操作！", Close(unposted, "配货单").MessageInfo);

            var (quota, quotaBill) = Made("配货单", "u_quota", b => b.Addbusiness(), true);
            // RefAdd writes a delivery against the order, which leaves the order unfinished and
            // blocks the close.
            RefAdd(quota, quotaBill);
            Assert.Equal("发货单未完成，不允许结案！", Close(quota, "配货单").MessageInfo);

            var (back, backBill) = Made("退货申请单", "u_outindentsq", b => b.Addoutindentsq(), true, "W02", "W01");
            // An approval row with sure 0 for this return application blocks its close.
            Exec("INSERT INTO u_outindentchk (id, ref_id, sure) VALUES (@id, @refId, 0)", new { id = Guid.NewGuid().ToString("N"), refId = backBill.GetString("id") });
            Assert.Equal("退货审批单未完成，不允许结案！", Close(back, "退货申请单").MessageInfo);
            // The refusal writes nothing, so the application stays open.
            Assert.Equal(0, Count("SELECT ov_sure AS n FROM u_outindentsq WHERE id = @id", new { id = backBill.GetString("id") }));
        }
    }
}
