/*
 * Turns source bills into new form records: return applications, allocation bills, same- or
 * cross-merchant transfer notices, delivery bills and packing records. It can also close forms
 * that are already posted. Each generator reads the source header rows for a code and opens one
 * transaction per header. Inside it, the generator inserts the new header, then the style lines,
 * then the SKU lines, recomputes totals, refreshes prices, marks the source and commits. SKU lines
 * find their parent style line through a per-bill map from source style_id to the new style row
 * id, so style rows must be written first. Single-code methods stop at the first failing header
 * and return its message; batch methods log each failure through AddLogMes and move on, with the
 * shared self context supplying parameters, user, ids and database handles throughout.
 */
using System;
using System.Data.Common;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;

using GALRIVIA.Lanvavex.DataAccess;
using Cloud.Public.BusinessLogic.system;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.DataAccess.system;

namespace GALRIVIA.Lanvavex.BusinessLogic
{
    /// <summary>
    /// 单据生成小程序业务层
    /// </summary>
    public class BLLanvavexOutindentsq : BaseBusiness
    {
        #region 退货申请
        /// <summary>
        /// Builds one return application per source header found for the "code" parameter. result
        /// carries the outcome of the last header handled. If the query finds no header, result is
        /// returned exactly as constructed, with nothing written.
        /// </summary>
        public CloudDataEntity Addoutindentsq()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();

                string userid = self.Get("UserId").Value;
                string BillCode = self.Get("code").Value;
                // The query may return several rows. Each row becomes its own form with its own
                // number and its own transaction.
                DbArray data = da.Get_fdz_outindentsqbillmain(db,BillCode);
                foreach (DbObject item in data)//主表
                {
                    // A source with cancel "1" counts as already generated. The method returns at
                    // once, so headers after it in the same result are not processed.
                    if (item.GetString("cancel") == "1")
                    {
                        result.Success = false;
                        result.MessageInfo = "单据" + item.GetString("code") + "已经生成过！";
                        return result;
                    }
                    // The transaction opens before GetID, so the number drawn for the form and
                    // every insert below run inside it.
                    db.BeginTransaction();
                    //单据表;
                    string id = self.NewId;
                    DASystemFormBill dsfb = new DASystemFormBill();
                    // The number comes from the u_outindentsq series for this user and is tied to
                    // the new id. It becomes model.code and is shown in the success message.
                    string code = dsfb.GetID(db, EnumFormType.u_outindentsq, userid, id);
                    // cr_date, cr_date2 and ss_date all take the source cr_date, while cr_name,
                    // ss_id and ss_name come from the current user. ref_code keeps the source
                    // code, which links the new form back to its source. chtype is fixed at 0 and
                    // the three sure flags start at 0.
                    var model = new
                    {
                        id = id,
                        sure = 0,
                        code = code,
                        ref_code = item.GetValue("code"),
                        selltype = item.GetValue("selltype"),
                        salestype = item.GetValue("salestype"),
                        chtype = 0,
                        setmerchant_id = item.GetString("setmerchant_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        depot_id = item.GetString("depot_id"),
                        merchant_id = item.GetString("merchant_id"),
                        cr_name = self.UserName,
                        cr_date = item.GetString("cr_date"),
                        cr_date2 = item.GetString("cr_date"),
                        comment = item.GetValue("comment"),
                        sure1 = 0,
                        sure2 = 0,
                        ss_date = item.GetString("cr_date"),
                        ss_id = self.UserId,
                        ss_name = self.UserName
                    };
                    Cloud.DataService.BusinessLogic.DSFormPublic ds = new Cloud.DataService.BusinessLogic.DSFormPublic();
                    // The check is made on the receiving depot_id. When CheckDepotForStore does
                    // not pass, the call ends with the store-to-warehouse message.
                    if (!ds.CheckDepotForStore(db, model.depot_id))
                    {
                        result.Success = false;
                        result.MessageInfo = "【系统控制】只允许从店铺退货到仓库！";
                        return result;
                    }

                    // These checks run before the main row is inserted, on the values set on the
                    // model.
                    self.CheckStringParams("单据编号", code, true, 301);
                    self.CheckStringParams("店铺", model.depot_id, true, 301);
                    self.CheckStringParams("发货仓库", model.setdepot_id, true, 301);

                    // The header is written before any detail row, so that style and SKU rows can
                    // point to it through ref_id = id.
                    da.add(db, model);

                    //款式详细表；
                    DbArray data_style = da.Get_fdz_businessbillstyle(db, item.GetString("code"));

                    // A null result and an empty result are treated alike. The rollback removes
                    // the header inserted just above.
                    if (data_style == null || data_style.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据款式明细不存在!";
                        db.Rollback();

                        return result;
                    }

                    // Maps each source style_id to the id of the style row created for it. The SKU
                    // loop reads this map back to fill style_ref_id.
                    DbObject data_style_ids = new DbObject();

                    // Numbering starts at 1 and PadLeft fills to five digits: 1 gives L00001 and
                    // 42 gives L00042. PadLeft never cuts a longer value, so 123456 gives L123456.
                    int line_num = 1;

                    foreach (DbObject item_style in data_style)
                    {
                        string style_id = self.NewId;
                        data_style_ids.Set(item_style.GetString("style_id"), style_id);

                        // Each style line copies nums, j_cost and j_price from the source. It
                        // fixes discount at 1 and uses the source x_price for both s_price and
                        // x_price.
                        var style_model = new
                        {
                            id = style_id,
                            ref_id = id,
                            maxcode = "L" + line_num.ToString().PadLeft(5, '0'),
                            style_id = item_style.GetValue("style_id"),
                            nums = item_style.GetValue("nums"),
                            j_cost = item_style.GetValue("j_cost"),
                            j_price = item_style.GetValue("j_price"),
                            s_price = item_style.GetValue("x_price"),
                            discount = 1,
                            x_price = item_style.GetValue("x_price"),
                        };
                        da.Addstyle(db, style_model);
                        // The counter moves only after the row is written, so the next style gets
                        // the next number.
                        line_num++;
                    }
                    //SKU表;
                    DbArray data_sku = da.Get_fdz_businessbillsub(db, item.GetString("code"));
                    // An empty SKU result rolls back the header and the style rows already written
                    // in this transaction.
                    if (data_sku == null || data_sku.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据SKU明细不存在!";
                        db.Rollback();

                        return result;
                    }
                    foreach (DbObject item_sku in data_sku)
                    {
                        // The SKU quantity comes from the source qty_realistic field, and discount
                        // is fixed at 1 as on the style lines.
                        var sku_model = new
                        {
                            id = self.NewId,
                            ref_id = id,
                            style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                            clothing_id = item_sku.GetValue("clothing_id"),
                            nums = item_sku.GetValue("qty_realistic"),
                            j_cost = item_sku.GetValue("j_cost"),
                            j_price = item_sku.GetValue("j_price"),
                            s_price = item_sku.GetValue("x_price"),
                            discount = 1,
                            x_price = item_sku.GetValue("x_price"),
                        };
                        da.Addsub(db, sku_model);
                    }
                    // Totals are recomputed only after both detail loops, once every line for id
                    // is in place.
                    da.updatesummany(db, id);

                    //刷新系统价格;
                    BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                    // The price refresh is keyed by the new id and the u_outindentsq form type,
                    // inside the same open transaction.
                    bl.RefreshPricePublic(db, id, (int)EnumFormType.u_outindentsq);

                    // EditState receives the source code, so it updates the source record rather
                    // than the new form. It runs before Commit, inside the same transaction.
                    da.EditState(db, item.GetString("code"));
                    // Set on each successful header; with several headers, the last one overwrites
                    // the message.
                    result.MessageInfo = "退货申请单[" + model.code + "]生成成功!";
                    result.Success = true;
                    db.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// 小程序批量生成退货申请单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity AddBatchoutindentsq()
        {
            // Batch variant driven by the "codedata" parameter. It logs each failure and continues
            // with the next header. It skips the depot and CheckStringParams checks and leaves out
            // selltype, salestype and cr_date2. result reflects the last header that succeeded; if
            // none succeeds, it stays as constructed.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                // One log object is reused for every per-header entry. AddLogMes overwrites its
                // fields before each write.
                API_LogMsg apilogmsg = new API_LogMsg("批量生成退货申请单", 0, "", "");
                string userid = self.Get("UserId").Value;
                string BillCode = self.Get("codedata").Value;//获取生成退货申请单编码

                DbArray data = da.Get_fdz_Batchoutindentsqbillmain(db, BillCode);
                // A separate status-1 entry records the raw codedata string before any header is
                // processed.
                API_LogMsg log1 = new API_LogMsg("批量生成退货申请单", 1, "", "");
                log1.ApiParam = "本次共获取：" + BillCode + "条记录";
                AddLog(self, log1);
                foreach (DbObject item in data)//主表
                {
                    // Already-generated headers are logged with status -1 and skipped. No
                    // transaction is open at this point, so there is nothing to roll back.
                    if (item.GetString("cancel") == "1")
                    {

                        AddLogMes(apilogmsg, "批量生成退货申请单", "", item.GetString("code"), -1, "单据已经生成过!");
                        continue;
                    }
                    // One transaction per header means a failure on a later header leaves earlier
                    // committed headers in place.
                    db.BeginTransaction();
                    //单据表;
                    string id = self.NewId;
                    DASystemFormBill dsfb = new DASystemFormBill();
                    string code = dsfb.GetID(db, EnumFormType.u_outindentsq, userid, id);
                    var model = new
                    {
                        id = id,
                        sure = 0,
                        code = code,
                        ref_code = item.GetValue("code"),
                        chtype = 0,
                        setmerchant_id = item.GetString("setmerchant_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        depot_id = item.GetString("depot_id"),
                        merchant_id = item.GetString("merchant_id"),
                        cr_name = self.UserName,
                        cr_date = item.GetString("cr_date"),
                        comment = item.GetValue("comment"),
                        sure1 = 0,
                        sure2 = 0,
                        ss_date = item.GetString("cr_date"),
                        ss_id = self.UserId,
                        ss_name = self.UserName
                    };
                    da.add(db, model);
                    //款式详细表；
                    DbArray data_style = da.Get_fdz_businessbillstyle(db, item.GetString("code"));
                    if (data_style == null || data_style.Count <= 0)
                    {
                        // The rollback runs first and the log write follows. AddLog goes through
                        // its own DbLog handle, not through db.
                        db.Rollback();
                        AddLogMes(apilogmsg, "批量生成退货申请单", "", item.GetString("code"), -1, "单据款式明细不存在!");
                        continue;
                    }
                    DbObject data_style_ids = new DbObject();

                    int line_num = 0;
                    foreach (DbObject item_style in data_style)
                    {
                        string maxcode = "";
                        // The counter starts at 0 and is advanced inside the one branch that
                        // matches, so the lines are numbered L00001, L00002, ... in order. At 9999
                        // or more no branch matches and maxcode stays empty.
                        if (line_num >= 0 && line_num < 9)
                        {
                            // Trace: a counter of 0 enters here, becomes 1 and gives L00001. A
                            // counter of 8 becomes 9 and gives L00009.
                            line_num++;
                            maxcode = "L0000" + line_num.ToString();
                        }
                        else if (line_num >= 9 && line_num < 99)
                        {
                            // A counter of 9 falls through to this branch, becomes 10 and gives
                            // L00010, so the code stays six characters long.
                            line_num++;
                            maxcode = "L000" + line_num.ToString();
                        }
                        else if (line_num >= 99 && line_num < 999)
                        {
                            // A counter of 99 becomes 100 here and gives L00100.
                            line_num++;
                            maxcode = "L00" + line_num.ToString();
                        }
                        else if (line_num >= 999 && line_num < 9999)
                        {
                            // A counter of 999 becomes 1000 here and gives L01000.
                            line_num++;
                            maxcode = "L0" + line_num.ToString();
                        }
                        string style_id = self.NewId;
                        data_style_ids.Set(item_style.GetString("style_id"), style_id);

                        var style_model = new
                        {
                            id = style_id,
                            ref_id = id,
                            maxcode = maxcode,
                            style_id = item_style.GetValue("style_id"),
                            nums = item_style.GetValue("nums"),
                            j_cost = item_style.GetValue("j_cost"),
                            j_price = item_style.GetValue("j_price"),
                            s_price = item_style.GetValue("x_price"),
                            discount = 1,
                            x_price = item_style.GetValue("x_price"),
                        };
                        da.Addstyle(db, style_model);
                    }
                    //SKU表;
                    DbArray data_sku = da.Get_fdz_businessbillsub(db, item.GetString("code"));
                    if (data_sku == null || data_sku.Count <= 0)
                    {
                        // Rolls back the header and style rows of this header only, then logs the
                        // source code with status -1.
                        db.Rollback();
                        AddLogMes(apilogmsg, "批量生成退货申请单", "", item.GetString("code"), -1, "单据SKU明细不存在!");
                        continue;
                    }
                    foreach (DbObject item_sku in data_sku)
                    {
                        // Unlike Addoutindentsq, the SKU discount here is copied from the source
                        // row. Style lines still use 1.
                        var sku_model = new
                        {
                            id = self.NewId,
                            ref_id = id,
                            style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                            clothing_id = item_sku.GetValue("clothing_id"),
                            nums = item_sku.GetValue("qty_realistic"),
                            j_cost = item_sku.GetValue("j_cost"),
                            j_price = item_sku.GetValue("j_price"),
                            s_price = item_sku.GetValue("x_price"),
                            discount = item_sku.GetValue("discount"),
                            x_price = item_sku.GetValue("x_price"),
                        };
                        da.Addsub(db, sku_model);
                    }
                    da.updatesummany(db, id);

                    //刷新系统价格;
                    BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                    bl.RefreshPricePublic(db, id, (int)EnumFormType.u_outindentsq);

                    da.EditState(db, item.GetString("code"));
                    result.MessageInfo = "退货申请单[" + model.code + "]生成成功!";
                    result.Success = true;
                    // The success entry carries the new id and number with status 1. It is written
                    // before Commit.
                    AddLogMes(apilogmsg, "批量生成退货申请单", model.id, model.code, 1, "生成成功!");
                    db.Commit();
                }
            }
            return result;
        }
        #endregion

        #region 配货单、调拨通知单、调拨通知单(跨区)
        /// <summary>
        /// Builds an allocation bill or a transfer notice from each source header for "code",
        /// choosing the table by the source d_type. Failures return at once with a message, in the
        /// same way as Addoutindentsq.
        /// </summary>
        public CloudDataEntity Addbusiness()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                // Used only for the depot checks on allocation bills.
                DSFormPublic ds = new DSFormPublic();
                string userid = self.Get("UserId").Value;
                string BillCode = self.Get("code").Value;//获取发起单据的编码

                DbArray data = da.Get_fdz_businessbillmain(db, BillCode);
                foreach (DbObject item in data)//主表
                {
                    //单据类型;
                    string id = self.NewId;
                    DASystemFormBill dsfb = new DASystemFormBill();
                    string model = "";
                    string code = "";
                    string typename = "";
                    int chtype = 0;
                    // This check comes after a new id is drawn but before GetID and before any
                    // transaction, so an early return writes nothing.
                    if (item.GetString("cancel") == "1")
                    {
                        result.Success = false;
                        result.MessageInfo = "单据" + item.GetString("code") + "已经生成过！";
                        return result;
                    }
                    // An allocation bill needs CheckDepotForStore to pass for setdepot_id and to
                    // fail for depot_id. Either mismatch ends the call before any write.
                    if (item.GetString("d_type") == "配货单")
                    {
                        if (!ds.CheckDepotForStore(db, item.GetString("setdepot_id")))
                        {
                            result.Success = false;
                            result.MessageInfo = "配货单发货地不能为店铺！";
                            return result;
                        }
                        if (ds.CheckDepotForStore(db, item.GetString("depot_id")))
                        {
                            result.Success = false;
                            result.MessageInfo = "配货单收货地不能为仓库！";
                            return result;
                        }
                        // model names the header table. The style and SKU tables are built by
                        // appending "style" and "sub", so u_quota leads to u_quotastyle and
                        // u_quotasub.
                        model = "u_quota";//添加的表
                        typename = "禾木配货单";
                        code = dsfb.GetID(db, EnumFormType.u_quota, userid, id);
                    }
                    if (item.GetString("d_type") == "调拨通知单")
                    {
                        // When both merchant ids match, the bill is same-region: table u_moveplan,
                        // series u_moveplan, chtype 0. For example, setmerchant_id A with
                        // merchant_id B goes to the else branch instead.
                        if (item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                        {
                            model = "u_moveplan";
                            typename = "禾木同区调拨通知单";
                            code = dsfb.GetID(db, EnumFormType.u_moveplan, userid, id);
                        }
                        else
                        {
                            // Cross-region notices share the u_moveplan table but take their
                            // number from the u_moveplanM series. They are marked with chtype 1.
                            model = "u_moveplan";
                            chtype = 1;
                            typename = "禾木跨区调拨通知单";
                            code = dsfb.GetID(db, EnumFormType.u_moveplanM, userid, id);
                        }
                    }

                    // chtype carries the same-region or cross-region choice into the header. For
                    // any d_type other than the two handled, model, code and typename stay as
                    // empty strings.
                    var bu = new
                    {
                        id = id,
                        sure = 0,
                        code = code,
                        ref_code = item.GetValue("code"),
                        selltype = item.GetValue("selltype"),
                        salestype = item.GetValue("salestype"),
                        chtype = chtype,
                        setmerchant_id = item.GetString("setmerchant_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        depot_id = item.GetString("depot_id"),
                        merchant_id = item.GetString("merchant_id"),
                        cr_name = self.UserName,
                        cr_date = item.GetString("cr_date"),
                        comment = item.GetValue("comment"),
                        sure1 = 0,
                        sure2 = 0,
                        ss_date = item.GetString("cr_date"),
                        ss_id = self.UserId,
                        ss_name = self.UserName
                    };
                    // Here GetID has already run before the transaction opens, which is the
                    // reverse of the order in the return-application methods.
                    db.BeginTransaction();


                    //统一款试，颜色分类表;
                    //款式主表
                    da.addbusiness(db, bu, model);
                    //款式详细表；
                    DbArray data_style = da.Get_fdz_businessbillstyle(db, item.GetString("code"));
                    // An empty style result rolls back the header inserted into the model table.
                    if (data_style == null || data_style.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据款式明细不存在!";
                        db.Rollback();

                        return result;
                    }

                    DbObject data_style_ids = new DbObject();

                    int line_num = 0;
                    foreach (DbObject item_style in data_style)
                    {
                        string maxcode = "";
                        // The counter is advanced inside the one branch that matches, so the lines
                        // are numbered in order. From 9999 up no branch matches and maxcode is
                        // written as an empty string.
                        if (line_num >= 0 && line_num < 9)
                        {
                            line_num++;
                            maxcode = "L0000" + line_num.ToString();
                        }
                        else if (line_num >= 9 && line_num < 99)
                        {
                            line_num++;
                            maxcode = "L000" + line_num.ToString();
                        }
                        else if (line_num >= 99 && line_num < 999)
                        {
                            line_num++;
                            maxcode = "L00" + line_num.ToString();
                        }
                        else if (line_num >= 999 && line_num < 9999)
                        {
                            line_num++;
                            maxcode = "L0" + line_num.ToString();
                        }
                        string style_id = self.NewId;
                        data_style_ids.Set(item_style.GetString("style_id"), style_id);

                        var bustyle = new
                        {
                            id = style_id,
                            ref_id = id,
                            maxcode = maxcode,
                            style_id = item_style.GetValue("style_id"),
                            nums = item_style.GetValue("nums"),
                            j_cost = item_style.GetValue("j_cost"),
                            j_price = item_style.GetValue("j_price"),
                            s_price = item_style.GetValue("x_price"),
                            discount = 1,
                            x_price = item_style.GetValue("x_price"),
                        };
                        // The style table name is derived from model, so the line lands next to
                        // its header.
                        da.Addbusinessstyle(db, bustyle, model + "style");
                    }
                    //SKU表;
                    DbArray data_sku = da.Get_fdz_businessbillsub(db, item.GetString("code"));
                    if (data_sku == null || data_sku.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据SKU明细不存在!";
                        db.Rollback();

                        return result;
                    }
                    foreach (DbObject item_sku in data_sku)
                    {
                        // SKU lines copy discount from the source row here, while style lines use
                        // 1.
                        var busku = new
                        {
                            id = self.NewId,
                            ref_id = id,
                            style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                            clothing_id = item_sku.GetValue("clothing_id"),
                            nums = item_sku.GetValue("qty_realistic"),
                            j_cost = item_sku.GetValue("j_cost"),
                            j_price = item_sku.GetValue("j_price"),
                            s_price = item_sku.GetValue("x_price"),
                            discount = item_sku.GetValue("discount"),
                            x_price = item_sku.GetValue("x_price"),
                        };
                        // The SKU table name is derived from model in the same way, for example
                        // u_moveplansub.
                        da.Addbusinesssub(db, busku, model + "sub");
                    }
                    // Unlike updatesummany, this takes model, so totals are computed against the
                    // table the header went to.
                    da.updatebunsummany(db, id, model);
                    // filter_ref_sub is set on self.Params before BLStylePriceRefreshPublic is
                    // built from those same Params. It stays set for later headers and for later
                    // calls on self.
                    self.Params.Set("filter_ref_sub", "true", CloudDataType.cdString);
                    //刷新系统价格;
                    if (item.GetString("d_type") == "配货单")
                    {
                        // The price refresh uses the form type that matches the numbering series
                        // chosen above.
                        BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                        bl.RefreshPricePublic(db, id, (int)EnumFormType.u_quota);
                    }
                    if (item.GetString("d_type") == "调拨通知单")
                    {
                        // The merchant comparison is repeated here so the refresh form type
                        // matches the one used for the header number.
                        if (item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_moveplan);
                        }
                        if (item.GetString("setmerchant_id") != item.GetString("merchant_id"))
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_moveplanM);
                        }
                    }
                    // Marks the source record by its code inside the transaction, just before the
                    // commit.
                    da.EditState(db, item.GetString("code"));
                    result.MessageInfo = typename + "[" + bu.code + "]生成成功!";
                    result.Success = true;
                    db.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// 小程序批量生成配货单、同区、跨区调拨通知单
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity AddBatchbusiness()
        {
            // Batch variant for "codedata". Unlike Addbusiness, it reads the same-region and
            // cross-region cases straight from the d_type labels instead of comparing merchants.
            // It runs no depot checks and does not copy selltype or salestype.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                API_LogMsg apilogmsg = new API_LogMsg("批量生成配货单、同区、跨区调拨通知单", 0, "", "");

                string userid = self.Get("UserId").Value;
                //单据编码(多个)
                string colleBillCode = self.Get("codedata").Value;//获取发起单据的编码

                DbArray data = da.Get_fdz_Batchbusinessbillmain(db, colleBillCode);
                API_LogMsg log1 = new API_LogMsg("批量生成配货单、同区、跨区调拨通知单", 1, "", "");
                // Logs the raw codedata string with status 1 before processing begins.
                log1.ApiParam = "本次共获取：" + colleBillCode + "条记录";
                AddLog(self, log1);
                foreach (DbObject item in data)//主表
                {
                    //单据类型;
                    string id = self.NewId;
                    DASystemFormBill dsfb = new DASystemFormBill();
                    string model = "";
                    string code = "";
                    string typename = "";
                    int chtype = 0;
                    if (item.GetString("cancel") == "1")
                    {
                        // An already-generated header is logged with status -1 and skipped. The id
                        // drawn for it is simply not used.
                        AddLogMes(apilogmsg, "批量生成配货单、同区、跨区调拨通知单", "", item.GetString("code"), -1, "单据已经生成过!");
                        continue;
                    }
                    if (item.GetString("d_type") == "配货单")
                    {
                        model = "u_quota";
                        typename = "禾木配货单";
                        code = dsfb.GetID(db, EnumFormType.u_quota, userid, id);
                    }
                    // This case is chosen by the label alone; the merchant ids are not compared.
                    if (item.GetString("d_type") == "同区调拨通知单")
                    {
                        model = "u_moveplan";
                        typename = "禾木同区调拨通知单";
                        code = dsfb.GetID(db, EnumFormType.u_moveplan, userid, id);
                    }
                    // The cross-region label gives chtype 1 and the u_moveplanM series, while the
                    // rows still go into u_moveplan.
                    if (item.GetString("d_type") == "跨区调拨通知单")
                    {
                        model = "u_moveplan";
                        chtype = 1;
                        typename = "禾木跨区调拨通知单";
                        code = dsfb.GetID(db, EnumFormType.u_moveplanM, userid, id);
                    }

                    var bu = new
                    {
                        id = id,
                        sure = 0,
                        code = code,
                        ref_code = item.GetValue("code"),
                        chtype = chtype,
                        setmerchant_id = item.GetString("setmerchant_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        depot_id = item.GetString("depot_id"),
                        merchant_id = item.GetString("merchant_id"),
                        cr_name = self.UserName,
                        cr_date = item.GetString("cr_date"),
                        comment = item.GetValue("comment"),
                        sure1 = 0,
                        sure2 = 0,
                        ss_date = item.GetString("cr_date"),
                        ss_id = self.UserId,
                        ss_name = self.UserName
                    };
                    // One transaction per header, opened after GetID, as in Addbusiness.
                    db.BeginTransaction();
                    //统一款试，颜色分类表;
                    //款式主表
                    da.addbusiness(db, bu, model);
                    //款式详细表；
                    DbArray data_style = da.Get_fdz_businessbillstyle(db, item.GetString("code"));
                    if (data_style == null || data_style.Count <= 0)
                    {

                        // Rolls back this header's insert before logging. The loop then goes on to
                        // the next header.
                        db.Rollback();
                        AddLogMes(apilogmsg, "批量生成配货单、同区、跨区调拨通知单", "", item.GetString("code"), -1, "单据款式明细不存在!");
                        continue;
                    }

                    DbObject data_style_ids = new DbObject();
                    int line_num = 0;
                    foreach (DbObject item_style in data_style)
                    {
                        string maxcode = "";
                        // Same ladder as the other generators. The counter is advanced inside the
                        // one branch that matches. At 9999 or more the code stays empty.
                        if (line_num >= 0 && line_num < 9)
                        {
                            line_num++;
                            maxcode = "L0000" + line_num.ToString();
                        }
                        else if (line_num >= 9 && line_num < 99)
                        {
                            line_num++;
                            maxcode = "L000" + line_num.ToString();
                        }
                        else if (line_num >= 99 && line_num < 999)
                        {
                            line_num++;
                            maxcode = "L00" + line_num.ToString();
                        }
                        else if (line_num >= 999 && line_num < 9999)
                        {
                            line_num++;
                            maxcode = "L0" + line_num.ToString();
                        }
                        string style_id = self.NewId;
                        data_style_ids.Set(item_style.GetString("style_id"), style_id);

                        var bustyle = new
                        {
                            id = style_id,
                            ref_id = id,
                            maxcode = maxcode,
                            style_id = item_style.GetValue("style_id"),
                            nums = item_style.GetValue("nums"),
                            j_cost = item_style.GetValue("j_cost"),
                            j_price = item_style.GetValue("j_price"),
                            s_price = item_style.GetValue("x_price"),
                            discount = 1,
                            x_price = item_style.GetValue("x_price"),
                        };
                        da.Addbusinessstyle(db, bustyle, model + "style");
                    }
                    //SKU表;
                    DbArray data_sku = da.Get_fdz_businessbillsub(db, item.GetString("code"));
                    if (data_sku == null || data_sku.Count <= 0)
                    {
                        // Undoes the header and style rows of this header, then logs the source
                        // code with status -1.
                        db.Rollback();

                        AddLogMes(apilogmsg, "批量生成配货单、同区、跨区调拨通知单", "", item.GetString("code"), -1, "单据SKU明细不存在!");
                        continue;
                    }
                    foreach (DbObject item_sku in data_sku)
                    {
                        var busku = new
                        {
                            id = self.NewId,
                            ref_id = id,
                            style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                            clothing_id = item_sku.GetValue("clothing_id"),
                            nums = item_sku.GetValue("qty_realistic"),
                            j_cost = item_sku.GetValue("j_cost"),
                            j_price = item_sku.GetValue("j_price"),
                            s_price = item_sku.GetValue("x_price"),
                            discount = item_sku.GetValue("discount"),
                            x_price = item_sku.GetValue("x_price"),
                        };
                        da.Addbusinesssub(db, busku, model + "sub");
                    }
                    // Totals are recomputed against the model table once every line is written.
                    da.updatebunsummany(db, id, model);

                    // Set on every successful header before the price refresh reads self.Params.
                    self.Params.Set("filter_ref_sub", "true", CloudDataType.cdString);
                    //刷新系统价格;
                    if (item.GetString("d_type") == "配货单")
                    {
                        BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                        bl.RefreshPricePublic(db, id, (int)EnumFormType.u_quota);
                    }
                    // The nested checks pick u_moveplan or u_moveplanM from the label, matching
                    // the series used for the number.
                    if (item.GetString("d_type") == "同区调拨通知单" || item.GetString("d_type") == "跨区调拨通知单")
                    {
                        if (item.GetString("d_type") == "同区调拨通知单")
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_moveplan);
                        }
                        if (item.GetString("d_type") == "跨区调拨通知单")
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_moveplanM);
                        }
                    }
                    da.EditState(db, item.GetString("code"));
                    result.MessageInfo = typename + "[" + bu.code + "]生成成功!";
                    result.Success = true;
                    // Logged with the new id and number before Commit.
                    AddLogMes(apilogmsg, "批量生成配货单、同区、跨区调拨通知单", bu.id, bu.code, 1, "生成成功!");
                    db.Commit();
                }
            }
            return result;
        }
        #endregion

        #region 发货单和调拨发货单
        /// <summary>
        /// Builds a delivery bill or a transfer delivery bill from each source header for "code". A
        /// failure returns at once with its message.
        /// </summary>
        public CloudDataEntity Addsell()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                DSFormPublic ds = new DSFormPublic();
                string userid = self.Get("UserId").Value;
                string BillCode = self.Get("code").Value;

                DbArray data = da.Get_fdz_sellbillmain(db, BillCode);

                foreach (DbObject item in data)//主表
                {
                    //单据类型;
                    string id = self.NewId;
                    DASystemFormBill dsfb = new DASystemFormBill();
                    string model = "";
                    string code = "";
                    string typename = "";
                    if (item.GetString("cancel") == "1")
                    {
                        result.Success = false;
                        result.MessageInfo = "单据" + item.GetString("code") + "已经生成过！";
                        return result;
                    }
                    // A delivery bill uses the same depot rule as an allocation bill:
                    // CheckDepotForStore must pass for setdepot_id and fail for depot_id.
                    if (item.GetString("d_type") == "发货单")
                    {
                        if (!ds.CheckDepotForStore(db, item.GetString("setdepot_id")))
                        {
                            result.Success = false;
                            result.MessageInfo = "发货单发货地不能为店铺！";
                            return result;
                        }
                        if (ds.CheckDepotForStore(db, item.GetString("depot_id")))
                        {
                            result.Success = false;
                            result.MessageInfo = "发货单收货地不能为仓库！";
                            return result;
                        }
                        model = "u_sell";
                        typename = "禾木发货单";
                        code = dsfb.GetID(db, EnumFormType.u_sell, userid, id);
                    }
                    if (item.GetString("d_type") == "调拨发货单")
                    {
                        // Same merchants give a u_move form; different merchants give u_msell.
                        // Unlike transfer notices, the two cases go to different tables, and
                        // chtype stays 0 in both.
                        if (item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                        {
                            model = "u_move";
                            typename = "禾木同区调拨发货单";
                            code = dsfb.GetID(db, EnumFormType.u_move, userid, id);
                        }
                        else
                        {
                            model = "u_msell";
                            typename = "禾木跨区调拨发货单";
                            code = dsfb.GetID(db, EnumFormType.u_msell, userid, id);
                        }
                    }

                    // Besides the fields the other generators set, this header also starts sure3
                    // to sure9 at 0.
                    var bu = new
                    {
                        id = id,
                        sure = 0,
                        code = code,
                        ref_code = item.GetValue("code"),
                        selltype = item.GetValue("selltype"),
                        salestype = item.GetValue("salestype"),
                        chtype = 0,
                        setmerchant_id = item.GetString("setmerchant_id"),
                        setdepot_id = item.GetString("setdepot_id"),
                        depot_id = item.GetString("depot_id"),
                        merchant_id = item.GetString("merchant_id"),
                        cr_name = self.UserName,
                        cr_date = item.GetString("cr_date"),
                        cr_date2 = item.GetString("cr_date"),
                        comment = item.GetValue("comment"),
                        sure1 = 0,
                        sure2 = 0,
                        sure3 = 0,
                        sure4 = 0,
                        sure5 = 0,
                        sure6 = 0,
                        sure7 = 0,
                        sure8 = 0,
                        sure9 = 0,
                        ss_date = item.GetString("cr_date"),
                        ss_id = self.UserId,
                        ss_name = self.UserName
                    };
                    // These checks run before BeginTransaction, so a rejected value is seen before
                    // anything is written.
                    self.CheckStringParams("单据编号", code, true, 301);
                    self.CheckStringParams("店铺", bu.depot_id, true, 301);
                    self.CheckStringParams("发货仓库", bu.setdepot_id, true, 301);
                    db.BeginTransaction();
                    //统一款试，颜色分类表;
                    //款式主表
                    da.addbusiness(db, bu, model);
                    //款式详细表；
                    DbArray data_style = da.Get_fdz_businessbillstyle(db, item.GetString("code"));
                    if (data_style == null || data_style.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据款式明细不存在!";
                        db.Rollback();

                        return result;
                    }

                    DbObject data_style_ids = new DbObject();
                    // Numbering starts at 1 and uses PadLeft, as in Addoutindentsq, so the third
                    // style gets L00003.
                    int line_num = 1;
                    foreach (DbObject item_style in data_style)
                    {
                        string style_id = self.NewId;
                        data_style_ids.Set(item_style.GetString("style_id"), style_id);

                        var bustyle = new
                        {
                            id = style_id,
                            ref_id = id,
                            maxcode = "L" + line_num.ToString().PadLeft(5, '0'),
                            style_id = item_style.GetValue("style_id"),
                            nums = item_style.GetValue("nums"),
                            j_cost = item_style.GetValue("j_cost"),
                            j_price = item_style.GetValue("j_price"),
                            s_price = item_style.GetValue("x_price"),
                            discount = 1,
                            x_price = item_style.GetValue("x_price"),
                        };
                        da.Addbusinessstyle(db, bustyle, model + "style");

                        // Advanced after the insert, so the next style takes the next number.
                        line_num++;

                    }
                    //SKU表;
                    DbArray data_sku = da.Get_fdz_businessbillsub(db, item.GetString("code"));
                    if (data_sku == null || data_sku.Count <= 0)
                    {
                        result.Success = false;
                        result.MessageInfo = "单据SKU明细不存在!";
                        db.Rollback();

                        return result;
                    }
                    foreach (DbObject item_sku in data_sku)
                    {
                        // discount is fixed at 1 here for both style and SKU lines.
                        var busku = new
                        {
                            id = self.NewId,
                            ref_id = id,
                            style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                            clothing_id = item_sku.GetValue("clothing_id"),
                            nums = item_sku.GetValue("qty_realistic"),
                            j_cost = item_sku.GetValue("j_cost"),
                            j_price = item_sku.GetValue("j_price"),
                            s_price = item_sku.GetValue("x_price"),
                            discount = 1,
                            x_price = item_sku.GetValue("x_price"),
                        };
                        da.Addbusinesssub(db, busku, model + "sub");
                    }
                    // updatesellsummany receives only the new id, not model.
                    da.updatesellsummany(db, id);
                    if (item.GetString("d_type") == "发货单")
                    {
                        BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                        bl.RefreshPricePublic(db, id, (int)EnumFormType.u_sell);
                    }
                    // The merchant comparison repeats the table choice so that the refresh type is
                    // u_move or u_msell to match.
                    if (item.GetString("d_type") == "调拨发货单")
                    {
                        if (item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_move);
                        }
                        if (item.GetString("setmerchant_id") != item.GetString("merchant_id"))
                        {
                            BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                            bl.RefreshPricePublic(db, id, (int)EnumFormType.u_msell);
                        }
                    }
                    // Marks the source record by code inside the transaction, before the commit.
                    da.EditState(db, item.GetString("code"));
                    result.MessageInfo = typename + "[" + bu.code + "]生成成功!";
                    result.Success = true;
                    db.Commit();
                }
            }
            return result;
        }
        #endregion

        #region 装箱发货单(更新库存)
        /// <summary>
        /// Records packing boxes for the delivery or pick bill named by "cz_code". It looks up the
        /// bill, refuses if boxes already exist for it, and makes sure one express header exists.
        /// Then, for each source box row, it checks the audit state and the box code, writes the
        /// box, its lines and its express lines in one transaction, commits, and updates states.
        /// Last, it stores the logistics details at most once per bill.
        /// </summary>
        public CloudDataEntity AddTmBox()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();

                string sell_code = self.Get("cz_code").Value;
                // Parsed before any check. Its field count decides at the end whether Addlogistics
                // runs.
                var logisticsobj = Cloud.Public.JsonHelper.JsonToDbObject(self.Get("logistics").Value);// 获取物流信息

                string logisticsid = "";
                string itemtable = "";
                int sure = 0;
                // A code containing "FH" reads from u_selljh with dtype 10; a code containing "PF"
                // reads from u_sell with dtype 0. If both appear, the PF branch runs last and
                // wins. If neither appears, itemtable stays empty and dtype is 0.
                if (sell_code.Contains("FH"))
                {
                    itemtable = "u_selljh";
                    sure = 10;
                }
                if (sell_code.Contains("PF"))
                {
                    itemtable = "u_sell";
                    sure = 0;
                }
                self.CheckStringParams("发货单据编号", sell_code, true, 301);

                // getczid looks up the bill by code in itemtable. An empty id ends the call with
                // the "no such pick bill" message.
                DbObject item = da.getczid(db, sell_code, itemtable);
                string sell_id = item.GetString("id");
                #region 店铺装箱完成后再做装箱发货单，拣货，更新状态
                if (string.IsNullOrEmpty(sell_id))
                {
                    result.Success = false;
                    result.MessageInfo = "无此捡货单" + sell_code;
                    return result;
                }
                // Any existing packing row for this sell id stops the call, so boxes are recorded
                // only once per bill.
                bool isExists = da.Existstmbox(db, new { sellid = sell_id });
                if (isExists)
                {
                    result.Success = false;
                    result.MessageInfo = sell_code + "此单已生成装箱发货单!";
                    return result;
                }

                #region 快递物流单

                // One express header per sell_id: it is created with a zero box count when absent;
                // otherwise its id is reused.
                if (!da.existsExpress(db, sell_id))
                {
                    logisticsid = self.NewId;
                    da.addExpress(db, new
                    {
                        id = logisticsid,
                        sure = 0,
                        sell_id = sell_id,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        p_boxcount = 0,
                        p_date = self.GetDate,
                        p_name = self.UserName,
                        source = 0
                    });
                }
                else
                {
                    logisticsid = da.getExpress(db, sell_id).GetString("id");
                }

                #endregion

                // Each row is one box. code, cz_code, box and depot_id come from the source row.
                // cz_id is the bill id and dtype carries the value chosen from the code prefix.
                DbArray data = da.Get_fdz_tmboxmain(db, sell_code);
                foreach (var item2 in data)
                {
                    string box_id = self.NewId;
                    var model = new
                    {
                        id = box_id,
                        sure = 0,
                        code = item2.GetString("code"),
                        cz_code = item2.GetString("cz_code"),
                        cz_id = sell_id,
                        box = item2.GetString("box"),
                        dtype = sure,
                        depot_id = item2.GetString("depot_id"),
                        ovsure = 0,
                        chksure = 0,
                        p_date = self.GetDate,
                        p_name = self.UserName,
                        comment = item2.GetString("code")
                    };
                    // Checked per box before its transaction is opened. A failure returns at once,
                    // and boxes committed in earlier iterations stay in place.
                    if (da.ExistsFormChksure(db, model.cz_id, model.dtype))
                    {
                        result.Success = false;
                        result.MessageInfo = "单据已审核,不允许此操作!";
                        return result;
                    }
                    // A box code that already has a packing row stops the call with that code in
                    // the message.
                    bool isExist = da.Existstm(db, new { code = model.code });
                    if (isExist)
                    {
                        result.Success = false;
                        result.MessageInfo = model.code + "此装箱单已存在!";
                        return result;
                    }
                    db.BeginTransaction();
                    da.addtmbox(db, model);
                    // Called once per box with tmbox_mount 1, zero sell amounts and the current
                    // user and time as packer.
                    da.addBoxCount(db, new
                    {
                        id = sell_id,
                        sell_mount = 0,
                        sell_box1mount = 0,
                        sell_box2mount = 0,
                        tmbox_manid = self.UserName,
                        tmbox_date = self.GetDate,
                        tmbox_mount = 1
                    });
                    da.delTmboxSub(db, box_id);
                    // Box lines are selected by box code, bill code and box number. Their qty is
                    // read as Int32 into qty_chk.
                    DbArray sku_data = da.Get_fdz_tmboxsub(db, item2.GetString("code"), sell_code, item2.GetString("box"));
                    foreach (var sku_item in sku_data)
                    {
                        var sku_model = new
                        {
                            id = self.NewId,
                            tmbox_id = box_id,
                            clothing_id = sku_item.GetValue("clothing_id"),
                            qty_chk = sku_item.GetInt32("qty")
                        };
                        da.addtmboxsub(db, sku_model);
                    }

                    #region 快递物流单明细
                    // Each returned row adds one express line under logisticsid with p_box1amount
                    // 1. The line keeps the box code as bill_code and the source box_weight.
                    DbArray tmExpreboxData = da.Get_fdz_expressub(db, item2.GetString("code"), sell_code);
                    foreach (var express_item in tmExpreboxData)
                    {
                        var express_model = new
                        {
                            id = self.NewId,
                            p_id = logisticsid,
                            sure = 0,
                            p_box1amount = 1,
                            bill_code = item2.GetString("code"),
                            box_weight = express_item.GetString("box_weight"),
                            p_box2date = self.GetDate,
                            p_box2name = self.UserName
                        };
                        da.addexpressub(db, express_model);
                    }

                    #endregion

                    // The commit ends this box's transaction. The state updates below run after
                    // it, one after another on db.
                    db.Commit();
                    // When existsBoxFinish returns false for this bill and express header, the
                    // header is set to sure 1 with p_boxcount 1.
                    if (!da.existsBoxFinish(db, new { sellid = sell_id, pitem = logisticsid })) //存在未装箱数据
                    {
                        da.updateExpressKDDH(db, new { sure = 1, p_boxcount = 1,
                        p_date = self.GetDate, p_name = self.UserName }, logisticsid);
                    }
                    da.UpdateBoxTakeInfo(db, new { p_name = self.UserName, p_date = self.GetDate, sellid = sell_id });
                    da.updateBoxSummary(db, box_id);
                    // itemtable is passed so the status update goes to the table the bill was
                    // found in.
                    da.updatesellwmsstates(db, sell_id, itemtable);
                    da.editStates(db, 2, sell_id);
                    // Marks the source box row by its box code.
                    da.EditCancel(db, item2.GetString("code"));
                    result.MessageInfo = "装箱单[" + model.code + "]生成成功!";
                    result.Success = true;
                }
                #endregion

                #region 物流信息
                // Runs once, after all boxes, whenever the parsed object has at least one field,
                // even if no box rows were found.
                if (logisticsobj.Count > 0)
                {
                    Addlogistics(db, logisticsobj, sell_id, self.NewId);
                }
                #endregion

            }
            return result;
        }


        //生成物流信息
        private void Addlogistics(DbFactory db, DbObject obj, string sell_id, string logisticsid)
        {
            // Writes a single logistics row per sell_id: if one already exists, nothing changes.
            // Sender, receiver and express fields are copied from obj as strings, and the status
            // date and user come from the current context.
            DALanvavexOutindentsq da = new DALanvavexOutindentsq();

            if (!da.existsItem(db, sell_id))
            {
                da.addItem(db, new
                {
                    id = logisticsid,
                    sell_id = sell_id,
                    cr_date = self.GetDate,
                    set_company = obj.GetString("set_company"),
                    set_name = obj.GetString("set_name"),
                    set_province = obj.GetString("set_province"),
                    set_phone = obj.GetString("set_phone"),
                    set_address = obj.GetString("set_address"),
                    get_company = obj.GetString("get_company"),
                    get_name = obj.GetString("get_name"),
                    get_province = obj.GetString("get_province"),
                    get_phone =  obj.GetString("get_phone"),
                    get_address = obj.GetString("get_address"),
                    exp_number = obj.GetString("exp_number"),
                    exp_name = obj.GetString("exp_name"),
                    exp_weight = obj.GetString("exp_weight"),
                    status_date = self.GetDate,
                    status_id = self.UserName
                });
            }
        }


        #endregion

        #region 公用
        /// <summary>
        /// Builds a delivery form in u_sell from a source header for mainid, with a pick row under
        /// the same id and a form-ref link between u_sell and u_quota. It then copies the style and
        /// SKU lines found under main_data's code. Everything runs in one transaction, and the
        /// method returns nothing.
        /// </summary>
        public void Ref_Add(DbObject main_data, string mainid, string code)
        {
            CloudDataEntity result = new CloudDataEntity();


            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                DASystemFormBill dsfb = new DASystemFormBill();
                // The transaction opens before GetID, so the number drawn and every insert below
                // share it.
                db.BeginTransaction();
                string id = self.NewId;
                // ss_id and ss_date come from the header's distribution_user and cr_date instead
                // of the current user, and cr_name is not set. The number comes from the u_sell
                // series for self.UserId.
                var model = new
                {
                    id = id,
                    sure = 0,
                    code = dsfb.GetID(db, EnumFormType.u_sell, self.UserId, id),
                    ref_id = mainid,
                    ref_code = code,
                    chtype = 0,
                    tcsure = 1,
                    setmerchant_id = main_data.GetString("setmerchant_id"),
                    setdepot_id = main_data.GetString("setdepot_id"),
                    merchant_id = main_data.GetString("merchant_id"),
                    depot_id = main_data.GetString("depot_id"),
                    cr_date = main_data.GetString("cr_date"),
                    comment = main_data.GetValue("comment"),
                    sure1 = 0,
                    sure2 = 0,
                    ss_date = main_data.GetString("cr_date"),
                    ss_id = main_data.GetString("distribution_user")
                };
                da.addbusiness(db, model, "u_sell");
                // The pick row reuses model.id, so it shares its id with the sell header written
                // just above.
                da.insertSellPick(db, new
                {
                    id = model.id,
                    sure = 0,
                    finish = 0,
                    ss_flag = 0,
                    ss_id = main_data.GetString("distribution_user"),
                    ss_date = main_data.GetString("cr_date")
                });
                //款式主表
                DbObject data_form_ref = da.formrefbill(db, mainid, (int)EnumFormType.u_sell, (int)EnumFormType.u_quota);
                // With no existing link, a new ref row is added with ref_from 1 and ov_sure 1.
                // Otherwise UptFromRef is called with main_data's id and the u_sell type.
                if (data_form_ref == null)
                {
                    var ref_data = new
                    {
                        id = self.NewId,
                        ref_from = 1,
                        ref_id = mainid,
                        ref_form_id = (int)EnumFormType.u_sell,
                        form_id = (int)EnumFormType.u_quota,
                        ov_sure = 1
                    };
                    da.AddFromRef(db, ref_data);
                }
                else
                {
                    da.UptFromRef(db, main_data.GetString("id"), (int)EnumFormType.u_sell);
                }
                DbArray data_style = da.Get_fdz_businessbillstyle(db, main_data.GetString("code"));
                if (data_style == null || data_style.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据款式明细不存在!";
                    // The rollback undoes the sell header, the pick row and the ref link written
                    // above, and the method simply returns.
                    db.Rollback();
                    return;
                }

                DbObject data_style_ids = new DbObject();
                // Numbering follows the same ladder as the other generators: a counter of 9
                // becomes 10 and gives L00010.
                int line_num = 0;
                foreach (DbObject item_style in data_style)
                {
                    string maxcode = "";
                    // Same ladder. The counter moves inside the one branch that matches, and no
                    // branch matches from 9999 up, which leaves maxcode empty.
                    if (line_num >= 0 && line_num < 9)
                    {
                        line_num++;
                        maxcode = "L0000" + line_num.ToString();
                    }
                    else if (line_num >= 9 && line_num < 99)
                    {
                        line_num++;
                        maxcode = "L000" + line_num.ToString();
                    }
                    else if (line_num >= 99 && line_num < 999)
                    {
                        line_num++;
                        maxcode = "L00" + line_num.ToString();
                    }
                    else if (line_num >= 999 && line_num < 9999)
                    {
                        line_num++;
                        maxcode = "L0" + line_num.ToString();
                    }
                    string style_id = self.NewId;
                    data_style_ids.Set(item_style.GetString("style_id"), style_id);

                    var bustyle = new
                    {
                        id = style_id,
                        ref_id = id,
                        maxcode = maxcode,
                        style_id = item_style.GetValue("style_id"),
                        nums = item_style.GetValue("nums"),
                        j_cost = item_style.GetValue("j_cost"),
                        j_price = item_style.GetValue("j_price"),
                        s_price = item_style.GetValue("x_price"),
                        discount = 1,
                        x_price = item_style.GetValue("x_price"),
                    };
                    // Goes into the fixed sell style table instead of a name derived from model.
                    da.AddSellstyle(db, bustyle);
                }
                //SKU表;
                DbArray data_sku = da.Get_fdz_businessbillsub(db, main_data.GetString("code"));
                if (data_sku == null || data_sku.Count <= 0)
                {
                    result.Success = false;
                    result.MessageInfo = "单据SKU明细不存在!";
                    // Undoes the header, pick row, link and style lines of this call.
                    db.Rollback();
                    return;
                }
                foreach (DbObject item_sku in data_sku)
                {
                    var busku = new
                    {
                        id = self.NewId,
                        ref_id = id,
                        style_ref_id = data_style_ids.GetValue(item_sku.GetString("style_id")),
                        clothing_id = item_sku.GetValue("clothing_id"),
                        nums = item_sku.GetValue("qty_realistic"),
                        j_cost = item_sku.GetValue("j_cost"),
                        j_price = item_sku.GetValue("j_price"),
                        s_price = item_sku.GetValue("x_price"),
                        discount = 1,
                        x_price = item_sku.GetValue("x_price"),
                    };
                    da.AddSellsub(db, busku);
                }
                // Commits the header, pick row, link and all lines together.
                db.Commit();
            }
        }

        /// <summary>
        /// Closes posted forms found for the "code" and "d_type" parameters. For each row, it maps
        /// d_type to a table, loads the form, and requires it to be posted, not yet closed, and
        /// free of unfinished downstream deliveries. It then closes the form in a transaction,
        /// writes a log entry and commits.
        /// </summary>
        public CloudDataEntity EditBusiness() //不写入明细表
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                string BillCode = self.Get("code").Value;//单据号
                string BillDtype = self.Get("d_type").Value;

                DbArray data = da.Getbusinessid(db, BillCode, BillDtype);

                // No matching rows ends the call with a "no data" message before any transaction
                // opens.
                if (data.Count < 1)
                {
                    result.MessageInfo = "无此单数据！";
                    result.Success = false;
                    return result;
                }
                foreach (DbObject item in data)
                {
                    string itemtable = "";
                    // Only the three labels map to a table; any other label leaves itemtable
                    // empty.
                    switch (item.GetString("d_type"))
                    {
                        case "配货单":
                            itemtable = "u_quota";
                            break;
                        case "调拨通知单":
                            itemtable = "u_moveplan";
                            break;
                        case "退货申请单":
                            itemtable = "u_outindentsq";
                            break;
                        default:
                            break;
                    }
                    // The form is loaded by the requested BillCode, not by the row's own code.
                    DbObject billitem = da.getItem(db, BillCode, itemtable);
                    // The id is read before the IsEmpty check but is used only after that check
                    // passes.
                    string dtype_id = billitem.GetString("id");
                    int ftype = 0;

                    if (billitem.IsEmpty())
                    {
                        result.MessageInfo = "查询不到此单!";
                        result.Success = false;
                        return result;
                    }
                    // sure 0 means the form has not been posted, and closing is refused.
                    if (billitem.GetInt32("sure") == 0)
                    {
                        result.MessageInfo = "单据没有登帐，不允许此操作！";
                        result.Success = false;
                        return result;
                    }

                    // An ov_sure that is already true means the form is closed.
                    if (billitem.GetBoolean("ov_sure"))
                    {
                        result.MessageInfo = "单据已结案，不允许此操作！";
                        result.Success = false;
                        return result;
                    }
                    //如果是配货单，则判断该配货单是否在发货单中存在
                    if (item.GetString("d_type") == "配货单")
                    {
                        // For an allocation bill, a true result from checkSellSure blocks closing
                        // with the "delivery unfinished" message.
                        if (da.checkSellSure(db, dtype_id))
                        {
                            result.MessageInfo = "发货单未完成，不允许结案！";
                            result.Success = false;
                            return result;
                        }
                    }
                    // For transfer notices the merchant comparison picks the same-region or
                    // cross-region delivery check.
                    if (item.GetString("d_type") == "调拨通知单" && item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                    {
                        if (da.checkmoveSure(db, dtype_id))
                        {
                            result.MessageInfo = "同区调拨发货单未完成，不允许结案！";
                            result.Success = false;
                            return result;
                        }
                    }
                    if (item.GetString("d_type") == "调拨通知单" && item.GetString("setmerchant_id") != item.GetString("merchant_id"))
                    {
                        if (da.checkmsellSure(db, dtype_id))
                        {
                            result.MessageInfo = "跨区调拨发货单未完成，不允许结案！";
                            result.Success = false;
                            return result;
                        }
                    }
                    if (item.GetString("d_type") == "退货申请单")
                    {
                        // For a return application, a true result from checkoutindentchkSure
                        // blocks closing.
                        if (da.checkoutindentchkSure(db, dtype_id))
                        {
                            result.MessageInfo = "退货审批单未完成，不允许结案！";
                            result.Success = false;
                            return result;
                        }
                    }

                    // Every check above runs before the transaction, so a refusal leaves nothing
                    // to roll back.
                    db.BeginTransaction();

                    // The domain object receives the open db, so its closing work joins this
                    // transaction.
                    BLFormSureDomain blfsd = new BLFormSureDomain(self.Params, db);
                    if (item.GetString("d_type") == "配货单")
                    {
                        // ftype stays 0 unless one of the branches below matches.
                        ftype = (int)EnumFormType.u_quota;

                        blfsd.OvSureQuota(dtype_id, self.GetDate);

                        //加载结案存储过程
                        db.Execute("exec proc_ovsure_quota @id;", new { id = dtype_id });

                    }
                    // ftype takes the value of the one branch that matches the bill's type. That
                    // value is what goes to the log.
                    if (item.GetString("d_type") == "调拨通知单" && item.GetString("setmerchant_id") == item.GetString("merchant_id"))
                    {
                        ftype = (int)EnumFormType.u_moveplan;
                        blfsd.OvSureMoveplan(dtype_id, self.GetDate);
                    }
                    if (item.GetString("d_type") == "调拨通知单" && item.GetString("setmerchant_id") != item.GetString("merchant_id"))//调拨通知单跨区
                    {
                        ftype = (int)EnumFormType.u_moveplanM;

                        blfsd.OvSureMsellplan(dtype_id, self.GetDate);
                    }
                    if (item.GetString("d_type") == "退货申请单")
                    {
                        ftype = (int)EnumFormType.u_outindentsq;
                        // A return application is closed directly: ov_sure is set to 1, and the
                        // current user and date are recorded as closer.
                        da.updateOvsureStates(db, "u_outindentsq", new { ov_sure = 1, ov_mid = self.UserName,
                        ov_mdate = self.GetDate }, dtype_id); 
                    }
                    //将单据信息写入日志数据库
                    Cloud.Public.Entity.LogHelper2.Add(billitem.GetString("cr_name"), ftype,
                       Cloud.Public.Entity.EnumLogType2.Sure, dtype_id, billitem.GetString("code"), DateTime.Now, Cloud.Public.JsonHelper.ModelToJson(billitem), "");
                    // The log call above records the form's cr_name, ftype, the id, the code and
                    // the whole form row as JSON, with DateTime.Now as time. The message shows the
                    // internal id, not the code.
                    result.MessageInfo = "单据" + dtype_id + "状态调整成功!";
                    result.Success = true;
                    // Commits per row. If a later row fails a check, earlier rows stay closed.
                    db.Commit();
                }

            }
            return result;
        }

        //写入接口日志
        private void AddLog(BaseBusiness log_self, API_LogMsg log)
        {
            // Writes through its own DbLog from GetDbLog, opened and disposed on each call, not
            // through the caller's db handle.
            using (DbLog dblog = log_self.GetDbLog())
            {
                DALanvavexOutindentsq da = new DALanvavexOutindentsq();
                var model = new
                {
                    typename = log.typename,
                    status = log.status,
                    ApiID = log.ApiID,
                    ApiCode = log.ApiCode,
                    ApiParam = log.ApiParam,
                    ApiResult = log.ApiResult
                };
                da.AddLog(dblog, model);
            }
        }

        /// <summary>
        /// Overwrites the shared log object's fields in place, then writes it, so each call records
        /// only its own values.
        /// </summary>
        private void AddLogMes(API_LogMsg log, string typename, string ApiID, string ApiCode, int status, string ApiResult)
        {
            log.typename = typename;
            log.ApiID = ApiID;
            log.ApiCode = ApiCode;
            log.status = status;
            log.ApiResult = ApiResult;
            AddLog(self, log);
        }

        #endregion
    }
}
