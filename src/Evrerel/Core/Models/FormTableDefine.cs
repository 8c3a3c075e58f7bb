namespace Evrerel.Core.Models
{
    /// <summary>
    /// 表单数据表定义
    /// </summary>
    public class FormTableDefine
    {
        public string Id { get; set; }

        public string FlowTypeId { get; set; }

        public string TableName { get; set; }

        /// <summary>
        /// null for the form's top table
        /// </summary>
        public string ParentFormTableDefineId { get; set; }

        public string QuerySql { get; set; }
    }
}
