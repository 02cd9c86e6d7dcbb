// Stand-in for the platform (namespaces Cloud.Public and Cloud.Public.Entity), which can't be had here:
// the members that the business layer calls, written from its callers.
using System;
using System.Collections.Generic;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public enum CloudDataType
    {
        cdString
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ApiAttrAttribute : Attribute
    {
        public ApiAttrAttribute(string name, string description)
        {
        }
    }

    /// <summary>
    /// Base of the business classes: the host fills Params, then calls a public method by name.
    /// </summary>
    public class BaseBusiness
    {
        public BaseBusiness self { get { return this; } }
        public CloudDataEntity Params { get; } = new CloudDataEntity();
        public string NewId { get { return Guid.NewGuid().ToString("N"); } }
        public string UserId { get { return Get("UserId").Value; } }
        public string UserName { get { return Get("UserName").Value; } }
        public DateTime GetDate { get { return DateTime.Now; } }

        public CloudDataItem Get(string name)
        {
            return Params.Get(name);
        }

        public DbBase GetDbBase()
        {
            return new DbBase();
        }

        public DbLog GetDbLog()
        {
            return new DbLog();
        }

        public void CheckStringParams(string caption, string value, bool required, int code)
        {
            if (required && string.IsNullOrEmpty(value))
            {
                throw new Exception("[" + code + "]" + caption + "不能为空！");
            }
        }
    }

    public static class JsonHelper
    {
        public static DbObject JsonToDbObject(string text)
        {
            DbObject obj = new DbObject();
            if (string.IsNullOrWhiteSpace(text))
            {
                return obj;
            }
            foreach (JProperty property in JObject.Parse(text).Properties())
            {
                obj.Set(property.Name, property.Value is JValue value ? value.Value : property.Value.ToString());
            }
            return obj;
        }

        public static string ModelToJson(object model)
        {
            return JsonConvert.SerializeObject(model);
        }
    }
}

namespace Cloud.Public.Entity
{
    public class CloudDataItem
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// The request's named values going in, Success and MessageInfo coming back.
    /// </summary>
    public class CloudDataEntity
    {
        private readonly Dictionary<string, CloudDataItem> values = new Dictionary<string, CloudDataItem>();

        public bool Success { get; set; }
        public string MessageInfo { get; set; }

        public CloudDataItem Get(string name)
        {
            return values.TryGetValue(name, out CloudDataItem item) ? item : new CloudDataItem { Value = "" };
        }

        public void Set(string name, string value, CloudDataType type)
        {
            values[name] = new CloudDataItem { Value = value ?? "" };
        }
    }

    public class API_LogMsg
    {
        public API_LogMsg(string typename, int status, string ApiID, string ApiCode)
        {
            this.typename = typename;
            this.status = status;
            this.ApiID = ApiID;
            this.ApiCode = ApiCode;
        }

        public string typename { get; set; }
        public int status { get; set; }
        public string ApiID { get; set; }
        public string ApiCode { get; set; }
        public string ApiParam { get; set; }
        public string ApiResult { get; set; }
    }

    public enum EnumLogType2
    {
        Sure
    }

    public static class LogHelper2
    {
        /// <summary>
        /// One row in sys_billlog, through a connection of its own.
        /// </summary>
        public static void Add(string user, int formType, EnumLogType2 logType, string billId, string billCode, DateTime date, string content, string comment)
        {
            using (DbLog db = new DbLog())
            {
                db.Execute("INSERT INTO sys_billlog (user_name, form_type, log_type, bill_id, bill_code, log_date, content, comment) " +
                    "VALUES (@user, @formType, @logType, @billId, @billCode, @date, @content, @comment)",
                    new { user, formType, logType = logType.ToString(), billId, billCode, date, content, comment });
            }
        }
    }
}
