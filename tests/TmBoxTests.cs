/*
 * Tests AddTmBox, which turns box rows in the fdz_tmbox tables into packing records for a delivery
 * or a pick record. Box writes one box with a single SKU line and an express weight, keyed by the
 * code being packed. AddTmBox is then called with that code and an optional logistics JSON. The
 * tests check the packing, express, box-count, status and logistics rows, and that a packed,
 * unknown, audited or empty code is refused.
 */
using System;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Xunit;
using static GALRIVIA.Lanvavex.Tests.TestData;

namespace GALRIVIA.Lanvavex.Tests
{
    public class TmBoxTests
    {
        private static string Box(string czCode, string box, string clothing, int qty)
        {
            // Each box gets its own new code, while cz_code ties all the boxes to the delivery or
            // pick record.
            string code = NewCode();
            Exec("INSERT INTO fdz_tmboxmain (code, cz_code, box, depot_id) VALUES (@code, @czCode, @box, 'W01')", new { code, czCode, box });
            Exec("INSERT INTO fdz_tmboxsub (code, cz_code, box, clothing_id, qty) VALUES (@code, @czCode, @box, @clothing, @qty)", new { code, czCode, box, clothing, qty });
            // One express row per box, at weight 2.5; the delivery test expects one u_expressub
            // line per box.
            Exec("INSERT INTO fdz_expressub (code, cz_code, box_weight) VALUES (@code, @czCode, 2.5)", new { code, czCode });
            return code;
        }

        [Fact]
        public void AddTmBox_packs_a_delivery_with_express_and_logistics_records()
        {
            string source = Source("发货单");
            Call(b => b.Addsell(), "code=" + source);
            DbObject sell = Bill("u_sell", source);
            string pf = sell.GetString("code");
            string id = sell.GetString("id");
            string box1 = Box(pf, "1", "ST01-M", 2);
            string box2 = Box(pf, "2", "ST01-L", 3);

            // The logistics value is JSON, and its exp_number and get_name end up in u_logistics.
            CloudDataEntity result = Call(b => b.AddTmBox(), "cz_code=" + pf, "logistics={\"exp_number\":\"SF100\",\"exp_name\":\"顺丰\",\"get_name\":\"李四\"}");

            // The message names the last box code, box2.
            Assert.Equal("装箱单[" + box2 + "]生成成功!", result.MessageInfo);
            DbArray boxes = Rows("SELECT * FROM u_tmbox WHERE cz_id = @id ORDER BY box", new { id });
            // Box quantities 2 and 3 come through as nums, with one u_tmbox row per box.
            Assert.Equal(new[] { 2, 3 }, new[] { boxes[0].GetInt32("nums"), boxes[1].GetInt32("nums") });
            // dtype 0 marks a delivery's boxes, while the pick-record test expects 10.
            Assert.All(boxes, b => Assert.Equal(0, b.GetInt32("dtype")));
            DbObject express = Row("SELECT * FROM u_express WHERE sell_id = @id", new { id });
            Assert.Equal(1, express.GetInt32("sure"));
            Assert.Equal(2, Count("SELECT COUNT(*) AS n FROM u_expressub WHERE p_id = @p", new { p = express.GetString("id") }));
            // Two boxes are counted for the delivery.
            Assert.Equal(2, Count("SELECT tmbox_mount AS n FROM u_sellboxcount WHERE id = @id", new { id }));
            DbObject after = Row("SELECT states, wms_states FROM u_sell WHERE id = @id", new { id });
            // The delivery moves to states 2 and wms_states 1.
            Assert.Equal(new[] { 2, 1 }, new[] { after.GetInt32("states"), after.GetInt32("wms_states") });
            // Both source box rows get cancel 1, so the sum is 2.
            Assert.Equal(2, Count("SELECT SUM(cancel) AS n FROM fdz_tmboxmain WHERE code IN (@box1, @box2)", new { box1, box2 }));
            DbObject logistics = Row("SELECT * FROM u_logistics WHERE sell_id = @id", new { id });
            Assert.Equal("SF100", logistics.GetString("exp_number"));
            Assert.Equal("李四", logistics.GetString("get_name"));

            // A second call on an already packed delivery is refused.
            Assert.Equal(pf + "此单已生成装箱发货单!", Call(b => b.AddTmBox(), "cz_code=" + pf).MessageInfo);
        }

        [Fact]
        public void AddTmBox_packs_a_pick_record_and_refuses_unknown_audited_and_empty_codes()
        {
            string pickId = Guid.NewGuid().ToString("N");
            string fh = "FH" + NewCode();
            // The pick record is written directly, with a code starting FH rather than PF.
            Exec("INSERT INTO u_selljh (id, code) VALUES (@pickId, @fh)", new { pickId, fh });
            Box(fh, "1", "ST01-M", 4);
            // An empty logistics value is accepted, and no logistics row is written.
            Assert.True(Call(b => b.AddTmBox(), "cz_code=" + fh, "logistics=").Success);
            Assert.Equal(10, Row("SELECT dtype FROM u_tmbox WHERE cz_id = @pickId", new { pickId }).GetInt32("dtype"));
            Assert.Equal(1, Count("SELECT wms_states AS n FROM u_selljh WHERE id = @pickId", new { pickId }));
            Assert.Equal(0, Count("SELECT COUNT(*) AS n FROM u_logistics WHERE sell_id = @pickId", new { pickId }));

            string unknown = "PF" + NewCode();
            Assert.Equal("无此捡货单" + unknown, Call(b => b.AddTmBox(), "cz_code=" + unknown).MessageInfo);

            string auditedId = Guid.NewGuid().ToString("N");
            string audited = "PF" + NewCode();
            // chksure 1 marks the delivery audited. Its box exists, but AddTmBox refuses before
            // writing any u_tmbox row.
            Exec("INSERT INTO u_sell (id, code, chksure) VALUES (@auditedId, @audited, 1)", new { auditedId, audited });
            Box(audited, "1", "ST01-M", 1);
            Assert.Equal("单据已审核,不允许此操作!", Call(b => b.AddTmBox(), "cz_code=" + audited).MessageInfo);
            Assert.Equal(0, Count("SELECT COUNT(*) AS n FROM u_tmbox WHERE cz_id = @auditedId", new { auditedId }));

            // An empty cz_code throws, and the message names the field.
            Exception error = Assert.ThrowsAny<Exception>(() => Call(b => b.AddTmBox(), "cz_code="));
            Assert.Contains("发货单据编号", error.Message);
        }
    }
}
