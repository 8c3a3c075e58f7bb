using Evrerel.Core.FormDB;
using Evrerel.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Example
{
    /// <summary>
    /// the host's own DbContext, which holds the flow store's entities
    /// </summary>
    public class FormDbContext : DbContext, IFlowDbStore
    {
        public FormDbContext(DbContextOptions<FormDbContext> options) : base(options)
        {
        }

        public DbSet<FlowType> FlowTypes { get; set; }

        public DbSet<FormTableDefine> FormTableDefines { get; set; }
    }
}
