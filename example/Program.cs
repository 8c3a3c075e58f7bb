using System;
using System.Data.Common;
using System.Security.Claims;
using System.Threading.Tasks;
using Evrerel.Core.FormDB;
using Evrerel.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace Example
{
    public class Program
    {
        public static async Task Main()
        {
            using (var database = new SqlServerStandIn())
            using (var services = BuildServices(database))
            using (var scope = services.CreateScope())
            {
                await CreateTablesAsync(scope.ServiceProvider);
                SignIn(scope.ServiceProvider, "alice");
                var forms = scope.ServiceProvider.GetRequiredService<IFlowFormService>();

                // The form as SaveAsync takes it: type is a flow type's Code, and data holds one
                // property per form table, named by the table, with child rows nested as an array
                // under their parent row. PurchaseOrderId is left empty, and the tests expect the
                // save to fill it with the new order's id.
                var form = new
                {
                    type = "PO",
                    data = new
                    {
                        PurchaseOrder = new
                        {
                            Title = "Paper",
                            PurchaseOrderLine = new[]
                            {
                                new { PurchaseOrderId = "", Item = "A4", Quantity = 10 },
                                new { PurchaseOrderId = "", Item = "A3", Quantity = 2 }
                            }
                        }
                    }
                };
                // Item1 tells whether the save worked. Item2 is the form's id, or, as the tests
                // show, the database's message when the save failed.
                var saved = await forms.SaveAsync(form);
                Console.WriteLine($"saved: {saved.Item1}, id {saved.Item2}");
                Console.WriteLine($"its Code: {await forms.GetFormDataAsync(saved.Item2, "PO", "Code")}");
                Console.WriteLine($"next code: {forms.GenerateCode("form_code", "PO", "")}");
                Console.WriteLine($"deleted: {await forms.DeleteAsync(new { type = "PO", formId = saved.Item2 })}");
            }
        }

        /// <summary>
        /// the host's wiring, on an opened stand-in database
        /// </summary>
        public static ServiceProvider BuildServices(DbConnection database)
        {
            database.Open();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddHttpContextAccessor();
            services.AddDbContext<FormDbContext>(options => options.UseSqlite(database));
            services.AddVtFlowDbService<FormDbContext>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// the flow store's tables, one form table with its child table, and the form's flow type "PO" with its two tables
        /// </summary>
        public static async Task CreateTablesAsync(IServiceProvider services)
        {
            var db = services.GetRequiredService<IFlowDbStore>();
            // EnsureCreated makes only the tables of the context's entities. The form tables below
            // are not entities, so they are made with raw SQL.
            db.Database.EnsureCreated();
            // Title is not null, which the test of a refused save relies on. The tests read back
            // the Code, status and Create/Update columns.
            await db.Database.ExecuteSqlRawAsync(@"create table PurchaseOrder (Id varchar(40) primary key, Code varchar(40), Title nvarchar(100) not null,
                Amount decimal(18,2), status int, CreateTime datetimeoffset, CreateUser varchar(40), UpdateTime datetimeoffset, UpdateUser varchar(40))");
            await db.Database.ExecuteSqlRawAsync(@"create table PurchaseOrderLine (Id varchar(40) primary key, PurchaseOrderId varchar(40), Item nvarchar(100),
                Quantity int, CreateTime datetimeoffset, CreateUser varchar(40), UpdateTime datetimeoffset, UpdateUser varchar(40))");
            db.Add(new FlowType { Id = "po", Code = "PO", PrimaryTableName = "PurchaseOrder", FormSourceType = FormSourceTypes.Self });
            db.Add(new FormTableDefine { Id = "po-main", FlowTypeId = "po", TableName = "PurchaseOrder" });
            // ParentFormTableDefineId points the line table at po-main, matching how Main nests
            // PurchaseOrderLine rows under PurchaseOrder in the form's data.
            db.Add(new FormTableDefine { Id = "po-line", FlowTypeId = "po", ParentFormTableDefineId = "po-main", TableName = "PurchaseOrderLine" });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// the signed-in user, as ASP.NET Core puts it on HttpContext.User
        /// </summary>
        public static void SignIn(IServiceProvider services, string userId)
        {
            // A non-null authentication type makes the identity authenticated, and the
            // NameIdentifier claim is the one GetUserId reads.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId) }, "example");
            // This replaces any earlier HttpContext, so calling SignIn again switches the user, as
            // the tests do between alice and bob.
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity) };
        }
    }
}
