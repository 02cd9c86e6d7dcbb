/*
 * Writes API call records to a log database. AddLogMes fills the typename, ApiID, ApiCode, status
 * and ApiResult of a caller-supplied API_LogMsg and passes it to AddLog. AddLog opens a log
 * connection from the given BaseBusiness and sends six of those fields to
 * DALanvavexOutindentsq.AddLog.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using GALRIVIA.Lanvavex.DataAccess;

namespace GALRIVIA.Lanvavex.BusinessLogic
{
    public class BLLanvavexTmBox : BaseBusiness
    {
        [ApiAttr("business.lanvavex.sell.set", "F100合并捡货单推送Contoso分拣")]


        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="log_self"></param>
        /// <param name="log"></param>
        private void AddLog(BaseBusiness log_self, API_LogMsg log)
        {
            //记录日志
            using (var dblog = log_self.GetDbLog())
            {
                DALanvavexOutindentsq dall = new DALanvavexOutindentsq();
                // ApiParam is included here but AddLogMes never assigns it, so it keeps whatever
                // value the caller set.
                var w_log = new { log.typename, log.status, log.ApiID, log.ApiCode, log.ApiParam, log.ApiResult };
                dall.AddLog(dblog, w_log);
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="log"></param>
        /// <param name="typename"></param>
        /// <param name="ApiID"></param>
        /// <param name="ApiCode"></param>
        /// <param name="ApiResult"></param>
        private void AddLogMes(API_LogMsg log, string typename, string ApiID,string ApiCode,int status, string ApiResult)
        {
            log.typename = typename;
            log.ApiID = ApiID;
            log.ApiCode = ApiCode;
            log.status = status;
            log.ApiResult = ApiResult;
            // The caller's log object is changed in place, so it still holds these values after
            // the write.
            this.AddLog(this.self, log);
        }
    }
}
