/*
 * Contract for saving flow form JSON into its tables, marking a form deleted, generating sequence
 * codes and reading one stored column value.
 */
using System.Threading.Tasks;

namespace Evrerel.Core.FormDB
{
    public interface IFlowFormService
    {
        Task<System.Tuple<bool, string>> SaveAsync(string flowType, object form);
        Task<System.Tuple<bool, string>> SaveAsync(object form);

        Task<bool> DeleteAsync(object form);
        string GenerateCode(string ruleCode, string prefix = "", string middleFix = "");
        Task<object> GetFormDataAsync(string formId, string flowType, string columnName);
    }
}
