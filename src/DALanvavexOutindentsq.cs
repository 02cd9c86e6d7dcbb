/*
 * Reads source bills and their style, SKU, box and express rows from the fdz_ tables, and writes
 * the bills generated from them into u_ tables. It inserts rows built from a model's property
 * names, recomputes totals from SKU lines, and keeps box, express and logistics records, links in
 * u_formref, closing flags and api_log rows. Each public method takes the caller's DbFactory, so
 * its statements run on that caller's connection and inside any transaction it opened. Table names
 * are pasted into the SQL text, while values go in as named parameters.
 */
using System;
using System.Linq;
using System.Reflection;

using Cloud.Public.DataAccess;

namespace GALRIVIA.Lanvavex.DataAccess
{
    /// <summary>
    /// 单据生成小程序数据层
    /// </summary>
    public class DALanvavexOutindentsq
    {
        #region 来源单据
        public DbArray Get_fdz_outindentsqbillmain(DbFactory db, string code)
        {
            return GetBillMain(db, new[] { code }, "退货申请单");
        }

        public DbArray Get_fdz_Batchoutindentsqbillmain(DbFactory db, string codedata)
        {
            return GetBillMain(db, SplitCodes(codedata), "退货申请单");
        }

        public DbArray Get_fdz_businessbillmain(DbFactory db, string code)
        {
            return GetBillMain(db, new[] { code }, "配货单", "调拨通知单");
        }

        /// <summary>
        /// The batch lookup accepts the two region-specific notice types, while the single-code
        /// lookup above accepts 调拨通知单 instead; a code whose d_type is not in the list gives no row.
        /// </summary>
        public DbArray Get_fdz_Batchbusinessbillmain(DbFactory db, string codedata)
        {
            return GetBillMain(db, SplitCodes(codedata), "配货单", "同区调拨通知单", "跨区调拨通知单");
        }

        public DbArray Get_fdz_sellbillmain(DbFactory db, string code)
        {
            return GetBillMain(db, new[] { code }, "发货单", "调拨发货单");
        }

        public DbArray Get_fdz_businessbillstyle(DbFactory db, string code)
        {
            return db.GetDataArray("SELECT * FROM fdz_businessbillstyle WHERE code = @code", new { code });
        }

        public DbArray Get_fdz_businessbillsub(DbFactory db, string code)
        {
            return db.GetDataArray("SELECT * FROM fdz_businessbillsub WHERE code = @code", new { code });
        }

        public DbArray Get_fdz_tmboxmain(DbFactory db, string cz_code)
        {
            return db.GetDataArray("SELECT * FROM fdz_tmboxmain WHERE cz_code = @cz_code ORDER BY box", new { cz_code });
        }

        public DbArray Get_fdz_tmboxsub(DbFactory db, string code, string cz_code, string box)
        {
            return db.GetDataArray("SELECT * FROM fdz_tmboxsub WHERE code = @code AND cz_code = @cz_code AND box = @box", new { code, cz_code, box });
        }

        public DbArray Get_fdz_expressub(DbFactory db, string code, string cz_code)
        {
            return db.GetDataArray("SELECT * FROM fdz_expressub WHERE code = @code AND cz_code = @cz_code", new { code, cz_code });
        }

        /// <summary>
        /// 来源单据已生成
        /// </summary>
        public void EditState(DbFactory db, string code)
        {
            // Matches on code alone, so every fdz_businessbillmain row with this code is flagged,
            // whatever its d_type.
            db.Execute("UPDATE fdz_businessbillmain SET cancel = 1 WHERE code = @code", new { code });
        }

        /// <summary>
        /// 装箱来源已生成
        /// </summary>
        public void EditCancel(DbFactory db, string code)
        {
            db.Execute("UPDATE fdz_tmboxmain SET cancel = 1 WHERE code = @code", new { code });
        }

        /// <summary>
        /// Codes and accepted d_type values both go in as arrays for the IN lists. Rows come back
        /// sorted by code, not in the order given, and a code that matches no row of those types is
        /// simply missing from the result.
        /// </summary>
        private DbArray GetBillMain(DbFactory db, string[] codes, params string[] types)
        {
            return db.GetDataArray("SELECT * FROM fdz_businessbillmain WHERE code IN @codes AND d_type IN @types ORDER BY code", new { codes, types });
        }

        /// <summary>
        /// Pieces that are empty after trimming are dropped, so "A01, ,A02," gives ["A01", "A02"];
        /// a null codedata throws NullReferenceException.
        /// </summary>
        private string[] SplitCodes(string codedata)
        {
            return codedata.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        #endregion

        #region 单据
        public void add(DbFactory db, object model)
        {
            Insert(db, "u_outindentsq", model);
        }

        public void Addstyle(DbFactory db, object model)
        {
            Insert(db, "u_outindentsqstyle", model);
        }

        public void Addsub(DbFactory db, object model)
        {
            Insert(db, "u_outindentsqsub", model);
        }

        /// <summary>
        /// These three inserts take the target table from the caller, so one path can fill
        /// different bill tables and their style and sub tables.
        /// </summary>
        public void addbusiness(DbFactory db, object model, string table)
        {
            Insert(db, table, model);
        }

        public void Addbusinessstyle(DbFactory db, object model, string table)
        {
            Insert(db, table, model);
        }

        public void Addbusinesssub(DbFactory db, object model, string table)
        {
            Insert(db, table, model);
        }

        public void AddSellstyle(DbFactory db, object model)
        {
            Insert(db, "u_sellstyle", model);
        }

        public void AddSellsub(DbFactory db, object model)
        {
            Insert(db, "u_sellsub", model);
        }

        public void updatesummany(DbFactory db, string id)
        {
            UpdateSummary(db, "u_outindentsq", id);
        }

        public void updatebunsummany(DbFactory db, string id, string table)
        {
            UpdateSummary(db, table, id);
        }

        /// <summary>
        /// 发货单合计：单据在 u_sell、u_move、u_msell 中的哪一张表都可以
        /// </summary>
        public void updatesellsummany(DbFactory db, string id)
        {
            // The same id runs against all three tables; UpdateSummary only changes a main row
            // that the id joins to, so tables without that id stay untouched.
            foreach (string table in new[] { "u_sell", "u_move", "u_msell" })
            {
                UpdateSummary(db, table, id);
            }
        }

        /// <summary>
        /// 按SKU明细重算主表数量和金额
        /// </summary>
        private void UpdateSummary(DbFactory db, string table, string id)
        {
            // The sub table is the table name plus "sub" (u_quota gives u_quotasub). For example,
            // lines of 2 at j_price 99 and 4 at j_price 50 give nums 6 and j_amount 398. A bill
            // with no sub lines yields no joined row and keeps its old totals. COALESCE turns
            // amounts that sum to NULL into 0, but nums is copied without it.
            db.Execute("UPDATE " + table + " m JOIN (SELECT ref_id, SUM(nums) AS nums, SUM(nums * j_cost) AS cost_amount, " +
                "SUM(nums * j_price) AS j_amount, SUM(nums * x_price) AS x_amount FROM " + table + "sub WHERE ref_id = @id GROUP BY ref_id) t " +
                "ON t.ref_id = m.id SET m.nums = t.nums, m.cost_amount = COALESCE(t.cost_amount, 0), " +
                "m.j_amount = COALESCE(t.j_amount, 0), m.x_amount = COALESCE(t.x_amount, 0)", new { id });
        }
        #endregion

        #region 装箱发货单
        public DbObject getczid(DbFactory db, string code, string table)
        {
            return GetRow(db, table, "code", code);
        }

        public void insertSellPick(DbFactory db, object model)
        {
            Insert(db, "u_selljh", model);
        }

        /// <summary>
        /// 单据已审核：dtype 0 为发货单，10 为捡货单
        /// </summary>
        public bool ExistsFormChksure(DbFactory db, string id, int dtype)
        {
            // Any dtype other than 10, not only 0, reads u_sell.
            string table = dtype == 10 ? "u_selljh" : "u_sell";
            return Exists(db, "SELECT id FROM " + table + " WHERE id = @id AND chksure = 1", new { id });
        }

        public bool Existstmbox(DbFactory db, object model)
        {
            // The model must carry a sellid property, matched against u_tmbox.cz_id; Existstm
            // likewise needs a code property.
            return Exists(db, "SELECT id FROM u_tmbox WHERE cz_id = @sellid", model);
        }

        public bool Existstm(DbFactory db, object model)
        {
            return Exists(db, "SELECT id FROM u_tmbox WHERE code = @code", model);
        }

        public void addtmbox(DbFactory db, object model)
        {
            Insert(db, "u_tmbox", model);
        }

        public void delTmboxSub(DbFactory db, string id)
        {
            db.Execute("DELETE FROM u_tmboxsub WHERE tmbox_id = @id", new { id });
        }

        public void addtmboxsub(DbFactory db, object model)
        {
            Insert(db, "u_tmboxsub", model);
        }

        public void updateBoxSummary(DbFactory db, string id)
        {
            // nums becomes the sum of qty_chk over the box's lines, or 0 when it has none; the one
            // @id selects both the lines and the box.
            db.Execute("UPDATE u_tmbox SET nums = (SELECT COALESCE(SUM(qty_chk), 0) FROM u_tmboxsub WHERE tmbox_id = @id) WHERE id = @id", new { id });
        }

        /// <summary>
        /// 单据箱数：第一次生成记录，之后累加 tmbox_mount
        /// </summary>
        public void addBoxCount(DbFactory db, object model)
        {
            // This needs a unique key on u_sellboxcount. The first insert stores the row; a
            // repeated key adds the new tmbox_mount to the stored one (2 then 3 gives 5) and
            // overwrites tmbox_manid and tmbox_date, while the other columns keep their first
            // values.
            db.Execute(InsertSql("u_sellboxcount", model) + " ON DUPLICATE KEY UPDATE tmbox_mount = tmbox_mount + VALUES(tmbox_mount), " +
                "tmbox_manid = VALUES(tmbox_manid), tmbox_date = VALUES(tmbox_date)", model);
        }

        public bool existsExpress(DbFactory db, string sell_id)
        {
            return Exists(db, "SELECT id FROM u_express WHERE sell_id = @sell_id", new { sell_id });
        }

        public DbObject getExpress(DbFactory db, string sell_id)
        {
            return GetRow(db, "u_express", "sell_id", sell_id);
        }

        public void addExpress(DbFactory db, object model)
        {
            Insert(db, "u_express", model);
        }

        public void addexpressub(DbFactory db, object model)
        {
            Insert(db, "u_expressub", model);
        }

        /// <summary>
        /// 存在未装箱数据：单据的箱子在快递单 pitem 下还没有明细
        /// </summary>
        public bool existsBoxFinish(DbFactory db, object model)
        {
            // Returns true while at least one box of the bill has no u_expressub line with p_id =
            // pitem and bill_code = that box's code. For example, boxes B1 and B2 with only B1
            // listed give true, and a bill with no boxes gives false. The model must carry sellid
            // and pitem.
            return Exists(db, "SELECT b.id FROM u_tmbox b WHERE b.cz_id = @sellid AND NOT EXISTS " +
                "(SELECT e.id FROM u_expressub e WHERE e.p_id = @pitem AND e.bill_code = b.code)", model);
        }

        public void updateExpressKDDH(DbFactory db, object model, string id)
        {
            Update(db, "u_express", model, id);
        }

        public void UpdateBoxTakeInfo(DbFactory db, object model)
        {
            // Writes the same p_name and p_date onto every box of the bill.
            db.Execute("UPDATE u_tmbox SET p_name = @p_name, p_date = @p_date WHERE cz_id = @sellid", model);
        }

        public void updatesellwmsstates(DbFactory db, string id, string table)
        {
            db.Execute("UPDATE " + table + " SET wms_states = 1 WHERE id = @id", new { id });
        }

        public void editStates(DbFactory db, int states, string id)
        {
            db.Execute("UPDATE u_sell SET states = @states WHERE id = @id", new { states, id });
        }

        public bool existsItem(DbFactory db, string sell_id)
        {
            return Exists(db, "SELECT id FROM u_logistics WHERE sell_id = @sell_id", new { sell_id });
        }

        public void addItem(DbFactory db, object model)
        {
            Insert(db, "u_logistics", model);
        }
        #endregion

        #region 单据关联
        /// <summary>
        /// 关联记录，没有时为 null
        /// </summary>
        public DbObject formrefbill(DbFactory db, string ref_id, int ref_form_id, int form_id)
        {
            DbObject row = db.GetDataObject("SELECT * FROM u_formref WHERE ref_id = @ref_id AND ref_form_id = @ref_form_id AND form_id = @form_id",
                new { ref_id, ref_form_id, form_id });
            // Unlike GetRow, which gives an empty row, this gives null for no match, so callers
            // test for null.
            return row.IsEmpty() ? null : row;
        }

        public void AddFromRef(DbFactory db, object model)
        {
            Insert(db, "u_formref", model);
        }

        public void UptFromRef(DbFactory db, string ref_id, int ref_form_id)
        {
            // Sets ov_sure on every link from that source, whatever its form_id.
            db.Execute("UPDATE u_formref SET ov_sure = 1 WHERE ref_id = @ref_id AND ref_form_id = @ref_form_id", new { ref_id, ref_form_id });
        }
        #endregion

        #region 结案
        public DbArray Getbusinessid(DbFactory db, string code, string d_type)
        {
            return db.GetDataArray("SELECT * FROM fdz_businessbillmain WHERE code = @code AND d_type = @d_type", new { code, d_type });
        }

        /// <summary>
        /// 由来源单据生成的单据
        /// </summary>
        public DbObject getItem(DbFactory db, string code, string table)
        {
            return GetRow(db, table, "ref_code", code);
        }

        public bool checkSellSure(DbFactory db, string id)
        {
            return ExistsOpen(db, "u_sell", id);
        }

        public bool checkmoveSure(DbFactory db, string id)
        {
            return ExistsOpen(db, "u_move", id);
        }

        public bool checkmsellSure(DbFactory db, string id)
        {
            return ExistsOpen(db, "u_msell", id);
        }

        public bool checkoutindentchkSure(DbFactory db, string id)
        {
            return ExistsOpen(db, "u_outindentchk", id);
        }

        public void updateOvsureStates(DbFactory db, string table, object model, string id)
        {
            Update(db, table, model, id);
        }

        /// <summary>
        /// 由此单生成、还没有登帐的单据
        /// </summary>
        private bool ExistsOpen(DbFactory db, string table, string id)
        {
            // Only rows with sure exactly 0 count; rows with any other sure value, or a NULL sure,
            // are treated as closed.
            return Exists(db, "SELECT id FROM " + table + " WHERE ref_id = @id AND sure = 0", new { id });
        }
        #endregion

        #region 日志
        public void AddLog(DbFactory db, object model)
        {
            // The time comes from the database clock, not the model; the model must supply the
            // other six named values.
            db.Execute("INSERT INTO api_log (typename, status, ApiID, ApiCode, ApiParam, ApiResult, time) " +
                "VALUES (@typename, @status, @ApiID, @ApiCode, @ApiParam, @ApiResult, NOW())", model);
        }
        #endregion

        #region 公用
        /// <summary>
        /// 按模型的属性写入一行：各单据模型的字段不同
        /// </summary>
        private void Insert(DbFactory db, string table, object model)
        {
            db.Execute(InsertSql(table, model), model);
        }

        private string InsertSql(string table, object model)
        {
            // Property names serve as both column and parameter names, so a model with id and code
            // gives INSERT INTO t (id, code) VALUES (@id, @code). Both lists come from one array,
            // so they stay aligned whatever order reflection returns.
            string[] names = model.GetType().GetProperties().Select(p => p.Name).ToArray();
            return "INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (@" + string.Join(", @", names) + ")";
        }

        private void Update(DbFactory db, string table, object model, string id)
        {
            DbObject param = new DbObject();
            foreach (PropertyInfo property in model.GetType().GetProperties())
            {
                param.Set(property.Name, property.GetValue(model));
            }
            // The SET list is taken before id is added, so for a model without an id property the
            // row is matched by id but its id is not rewritten.
            string sets = string.Join(", ", param.Keys.Select(name => name + " = @" + name));
            param.Set("id", id);
            db.Execute("UPDATE " + table + " SET " + sets + " WHERE id = @id", param);
        }

        /// <summary>
        /// 表名为空时（单据类型不明）没有记录
        /// </summary>
        private DbObject GetRow(DbFactory db, string table, string column, string value)
        {
            // A null or empty table name gives an empty row without querying, which callers read
            // as no record.
            if (string.IsNullOrEmpty(table))
            {
                return new DbObject();
            }
            return db.GetDataObject("SELECT * FROM " + table + " WHERE " + column + " = @value", new { value });
        }

        private bool Exists(DbFactory db, string sql, object param)
        {
            // Only whether a first row exists matters; the selected columns are never read.
            return !db.GetDataObject(sql, param).IsEmpty();
        }
        #endregion
    }
}
