/*
 * Tests Addsell and Ref_Add. Addsell makes a delivery or a transfer delivery from a source row,
 * and Ref_Add makes a delivery from an allocation order. The default source has two styles, which
 * give two style rows, three SKU lines and 6 pieces, so each made bill is checked against those
 * counts. The table that receives a transfer delivery depends on whether the source's merchant
 * matches its setmerchant M01.
 */
using System;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Xunit;
using static GALRIVIA.Lanvavex.Tests.TestData;

namespace GALRIVIA.Lanvavex.Tests
{
    public class SellTests
    {
        [Fact]
        public void Addsell_makes_a_delivery_and_puts_transfer_deliveries_by_region()
        {
            string sell = Source("发货单");
            CloudDataEntity result = Call(b => b.Addsell(), "code=" + sell);

            DbObject bill = Bill("u_sell", sell);
            Assert.Equal("禾木发货单[" + bill.GetString("code") + "]生成成功!", result.MessageInfo);
            // Delivery codes begin with PF, unlike the TS codes of return applications.
            Assert.StartsWith("PF", bill.GetString("code"));
            Assert.Equal(2, Count("SELECT COUNT(*) AS n FROM u_sellstyle WHERE ref_id = @id", new { id = bill.GetString("id") }));
            Assert.Equal(3, Count("SELECT COUNT(*) AS n FROM u_sellsub WHERE ref_id = @id", new { id = bill.GetString("id") }));
            Assert.Equal(6, bill.GetInt32("nums"));

            string same = Source("调拨发货单", "W01", "W02");
            // Merchant M02 differs from the setmerchant M01 that Source always writes.
            string cross = Source("调拨发货单", "W01", "W02", merchant: "M02");
            Assert.True(Call(b => b.Addsell(), "code=" + same).Success);
            Assert.True(Call(b => b.Addsell(), "code=" + cross).Success);
            // A same-merchant transfer lands in u_move, and a cross-merchant one lands in u_msell.
            Assert.Equal(6, Bill("u_move", same).GetInt32("nums"));
            Assert.Equal(6, Bill("u_msell", cross).GetInt32("nums"));
            Assert.True(Bill("u_msell", same).IsEmpty());
        }

        [Fact]
        public void Addsell_refuses_a_delivery_from_a_store_and_an_empty_store()
        {
            // S01 is the seeded store row, and it is refused as the shipping depot.
            string fromStore = Source("发货单", "S01", "S01");
            Assert.Equal("发货单发货地不能为店铺！", Call(b => b.Addsell(), "code=" + fromStore).MessageInfo);
            Assert.True(Bill("u_sell", fromStore).IsEmpty());

            // An empty receiving depot throws, with the field name in the message.
            string noStore = Source("发货单", "W01", "");
            Exception error = Assert.ThrowsAny<Exception>(() => Call(b => b.Addsell(), "code=" + noStore));
            Assert.Contains("店铺", error.Message);
            Assert.True(Bill("u_sell", noStore).IsEmpty());
        }

        [Fact]
        public void Ref_Add_writes_a_delivery_its_pick_record_reference_and_lines()
        {
            string source = Source("配货单");
            Call(b => b.Addbusiness(), "code=" + source);
            DbObject quota = Bill("u_quota", source);

            // The delivery that Ref_Add writes is found by ref_id equal to the order's id.
            RefAdd(source, quota);

            DbObject sell = Row("SELECT * FROM u_sell WHERE ref_id = @id", new { id = quota.GetString("id") });
            Assert.Equal(quota.GetString("code"), sell.GetString("ref_code"));
            Assert.StartsWith("PF", sell.GetString("code"));
            // ss_id carries the source's distribution_user, U9.
            Assert.Equal("U9", sell.GetString("ss_id"));
            // The pick record reuses the delivery's id.
            Assert.False(Row("SELECT id FROM u_selljh WHERE id = @id", new { id = sell.GetString("id") }).IsEmpty());
            // A link row from the order form 1021001 to the delivery form 1021002 is written with
            // ov_sure 1.
            Assert.Equal(1, Count("SELECT ov_sure AS n FROM u_formref WHERE ref_id = @id AND ref_form_id = 1021002 AND form_id = 1021001", new { id = quota.GetString("id") }));
            Assert.Equal(2, Count("SELECT COUNT(*) AS n FROM u_sellstyle WHERE ref_id = @id", new { id = sell.GetString("id") }));
            Assert.Equal(3, Count("SELECT COUNT(*) AS n FROM u_sellsub WHERE ref_id = @id", new { id = sell.GetString("id") }));

            // A second Ref_Add against the same order adds no second delivery, even from a source
            // with no styles.
            RefAdd(Source("配货单", styles: 0), quota);
            Assert.Equal(1, Count("SELECT COUNT(*) AS n FROM u_sell WHERE ref_id = @id", new { id = quota.GetString("id") }));
        }
    }
}
