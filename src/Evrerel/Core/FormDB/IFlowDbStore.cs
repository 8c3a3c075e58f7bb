/*
 * Adds the flow type and form table definition sets to the generic store contract.
 */
using Microsoft.EntityFrameworkCore;
using Evrerel.Core.Models;

namespace Evrerel.Core.FormDB
{
    public interface IFlowDbStore : IFormDbStore
    {
        DbSet<FlowType> FlowTypes { get; }
        DbSet<FormTableDefine> FormTableDefines { get; }
    }
}
