/*
 * Tests Addoutindentsq and AddBatchoutindentsq, which turn return source rows into return
 * applications with style and SKU lines. Each test builds sources with Source, calls the method
 * through Call and reads u_outindentsq by ref_code. Making a bill sets the source's cancel flag to
 * 1, and a second attempt on the same code is refused. A refused source keeps cancel 0 and gets no
 * bill. The batch call takes a comma-joined list, skips the bad codes and still makes the good
 * ones.
 */
using System;
using System.Linq;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Xunit;
using static GALRIVIA.Lanvavex.Tests.TestData;

namespace GALRIVIA.Lanvavex.Tests
{
    public class ReturnTests
    {
        [Fact]
        public void Addoutindentsq_makes_a_return_application_from_the_source()
        {
            // Two styles give three SKU lines of 2 pieces each: ST01-M, ST02-M and the extra
            // ST01-L.
            string source = Source("退货申请单", "W02", "W01", styles: 2);

            CloudDataEntity result = Call(b => b.Addoutindentsq(), "code=" + source);

            DbObject bill = Bill("u_outindentsq", source);
            Assert.True(result.Success, result.MessageInfo);
            Assert.Equal("退货申请单[" + bill.GetString("code") + "]生成成功!", result.MessageInfo);
            Assert.StartsWith("TS", bill.GetString("code"));
            Assert.Equal("Tom", bill.GetString("cr_name"));
            // 3 lines × 2 pieces = 6.
            Assert.Equal(6, bill.GetInt32("nums"));
            // 6 pieces × x_price 159 = 954.
            Assert.Equal(954m, bill.GetValue("x_amount"));
            DbArray styles = Rows("SELECT * FROM u_outindentsqstyle WHERE ref_id = @id ORDER BY maxcode", new { id = bill.GetString("id") });
            DbArray skus = Rows("SELECT * FROM u_outindentsqsub WHERE ref_id = @id", new { id = bill.GetString("id") });
            Assert.Equal(new[] { "L00001", "L00002" }, styles.Select(s => s.GetString("maxcode")));
            Assert.Equal(3, skus.Count);
            // Every SKU line points through style_ref_id at one of this bill's own style rows.
            Assert.All(skus, s => Assert.Contains(styles, st => st.GetString("id") == s.GetString("style_ref_id")));
            // The two ST01 lines carry 99.00, the price seeded in sys_styleprice, rather than the
            // source's 80; ST02 has no seeded price.
            Assert.Equal(2, skus.Count(s => s.GetString("j_price") == "99.00"));
            // Making the bill sets cancel to 1 on the source row.
            Assert.Equal(1, Count("SELECT cancel AS n FROM fdz_businessbillmain WHERE code = @source", new { source }));

            CloudDataEntity again = Call(b => b.Addoutindentsq(), "code=" + source);
            Assert.False(again.Success);
            Assert.Equal("单据" + source + "已经生成过！", again.MessageInfo);
        }

        [Fact]
        public void Addoutindentsq_refuses_store_depot_empty_warehouse_and_missing_style_lines()
        {
            string fromStore = Source("退货申请单", "W02", "S01");
            CloudDataEntity store = Call(b => b.Addoutindentsq(), "code=" + fromStore);
            Assert.Equal("【系统控制】只允许从店铺退货到仓库！", store.MessageInfo);
            // S01 is seeded with store = 1, and a return into it is refused before any bill is
            // written or cancel is set.
            Assert.True(Bill("u_outindentsq", fromStore).IsEmpty());
            Assert.Equal(0, Count("SELECT cancel AS n FROM fdz_businessbillmain WHERE code = @fromStore", new { fromStore }));

            string noWarehouse = Source("退货申请单", "", "W01");
            // An empty setdepot surfaces as a thrown exception that names the field, not as a
            // failed result.
            Exception error = Assert.ThrowsAny<Exception>(() => Call(b => b.Addoutindentsq(), "code=" + noWarehouse));
            Assert.Contains("发货仓库", error.Message);
            Assert.True(Bill("u_outindentsq", noWarehouse).IsEmpty());

            // Zero styles means the source has no style rows and no SKU rows.
            string noStyles = Source("退货申请单", "W02", "W01", styles: 0);
            CloudDataEntity empty = Call(b => b.Addoutindentsq(), "code=" + noStyles);
            Assert.Equal("单据款式明细不存在!", empty.MessageInfo);
            Assert.True(Bill("u_outindentsq", noStyles).IsEmpty());
        }

        [Fact]
        public void AddBatchoutindentsq_makes_the_good_codes_numbers_ten_lines_and_logs_each_code()
        {
            // Ten styles check that line numbering runs past two, up to L00010.
            string ten = Source("退货申请单", "W02", "W01", styles: 10);
            string noStyles = Source("退货申请单", "W02", "W01", styles: 0);
            // With skus false, Source writes style rows but no SKU lines.
            string noSkus = Source("退货申请单", "W02", "W01", skus: false);
            string done = Source("退货申请单", "W02", "W01");
            // This code is made beforehand, so the batch must treat it as already made.
            Call(b => b.Addoutindentsq(), "code=" + done);
            string last = Source("退货申请单", "W02", "W01");
            string codedata = string.Join(",", ten, noStyles, noSkus, done, last);

            // Success is expected even though three of the five codes are skipped.
            CloudDataEntity result = Call(b => b.AddBatchoutindentsq(), "codedata=" + codedata);

            Assert.True(result.Success, result.MessageInfo);
            DbObject tenBill = Bill("u_outindentsq", ten);
            DbObject lastBill = Bill("u_outindentsq", last);
            Assert.False(lastBill.IsEmpty());
            Assert.True(Bill("u_outindentsq", noStyles).IsEmpty());
            Assert.True(Bill("u_outindentsq", noSkus).IsEmpty());
            DbArray styles = Rows("SELECT maxcode FROM u_outindentsqstyle WHERE ref_id = @id ORDER BY maxcode", new { id = tenBill.GetString("id") });
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "L" + i.ToString("00000")), styles.Select(s => s.GetString("maxcode")));
            // The whole codedata string is logged once, as the call's parameters.
            Assert.Equal(1, Count("SELECT COUNT(*) AS n FROM api_log WHERE ApiParam LIKE @p", new { p = "%" + codedata + "%" }));
            foreach (DbObject bill in new[] { tenBill, lastBill })
            {
                // Each made bill is logged under its own bill code with status 1.
                Assert.Equal(1, Count("SELECT status AS n FROM api_log WHERE ApiCode = @code", new { code = bill.GetString("code") }));
            }
            foreach (string skipped in new[] { noStyles, noSkus, done })
            {
                // Each skipped source is logged under its source code with status -1.
                Assert.Equal(-1, Count("SELECT status AS n FROM api_log WHERE ApiCode = @skipped", new { skipped }));
            }
        }
    }
}
