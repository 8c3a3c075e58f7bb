/*
 * Flow type entity: its Code is the type callers give a form, and PrimaryTableName names the
 * form's main table.
 */
namespace Evrerel.Core.Models
{
    /// <summary>
    /// 流程类型
    /// </summary>
    public class FlowType
    {
        public string Id { get; set; }

        public string Code { get; set; }

        public string PrimaryTableName { get; set; }

        public FormSourceTypes FormSourceType { get; set; }
    }
}
