using System;
using System.Linq;
using System.Threading.Tasks;
using Evrerel.Core.FormDB;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// each job of IFlowFormService, wired as the example wires it, on the SQL Server stand-in
    /// </summary>
    public class FlowFormServiceTests : IAsyncLifetime
    {
        private readonly SqlServerStandIn _database = new SqlServerStandIn();
        private readonly ServiceProvider _services;

        /// <summary>
        /// A constructor cannot await, so creating the tables waits for InitializeAsync.
        /// </summary>
        public FlowFormServiceTests()
        {
            _services = Program.BuildServices(_database);
        }

        public Task InitializeAsync()
        {
            return Program.CreateTablesAsync(_services);
        }

        public Task DisposeAsync()
        {
            // The provider is disposed first, so no context outlives the connection it uses.
            _services.Dispose();
            _database.Dispose();
            return Task.CompletedTask;
        }

        [Fact]
        public async Task SaveAsync_NewForm_WritesMainRowWithCodeAndChildRowsWithItsId()
        {
            var saved = await Forms("alice").SaveAsync(NewForm());

            Assert.True(saved.Item1);
            var order = (await Rows("select * from PurchaseOrder")).Single();
            Assert.Equal(saved.Item2, order.Value<string>("Id"));
            // PO0001 is prefix PO followed by the first number, since each test starts on a fresh
            // database with no sequence yet.
            Assert.Equal("PO0001", order.Value<string>("Code"));
            Assert.Equal("alice", order.Value<string>("CreateUser"));
            // Checks that the decimal keeps all eight integer digits and its cents.
            Assert.Equal(12345678.91m, order.Value<decimal>("Amount"));
            var lines = await Rows("select * from PurchaseOrderLine order by Item");
            Assert.Equal(new[] { "A3", "A4" }, lines.Select(l => l.Value<string>("Item")));
            // Both lines carry the order's id: the one sent with an empty PurchaseOrderId and the
            // one sent without that property.
            Assert.All(lines, l => Assert.Equal(saved.Item2, l.Value<string>("PurchaseOrderId")));
        }

        [Fact]
        public async Task SaveAsync_WritesOnlyTheTablesOfTheFormsType()
        {
            var db = _services.GetRequiredService<IFlowDbStore>();
            // Supplier is a real table, but no FormTableDefine of PO names it.
            await db.Database.ExecuteSqlRawAsync("create table Supplier (Id varchar(40) primary key, Name nvarchar(100))");

            // Supplier appears twice, once nested as rows under the order and once as a top-level
            // table, and the save must write to neither.
            var saved = await Forms("alice").SaveAsync("PO", new
            {
                PurchaseOrder = new { Title = "Paper", Supplier = new[] { new { Name = "ACME" } } },
                Supplier = new { Name = "ACME" }
            });

            Assert.True(saved.Item1);
            Assert.Single(await Rows("select * from PurchaseOrder"));
            Assert.Empty(await Rows("select * from Supplier"));
        }

        [Fact]
        public async Task SaveAsync_SavedFormAgain_UpdatesItKeepsCodeAndDeletesLeftOutChildRows()
        {
            var id = (await Forms("alice").SaveAsync(NewForm())).Item2;
            // The A4 line's id is sent again below so that this line is updated, while the A3 line
            // is left out of the second save.
            var keptLine = (await Rows("select Id from PurchaseOrderLine where Item='A4'")).Single().Value<string>("Id");

            // Signing in as bob makes the updating user differ from the creator.
            var saved = await Forms("bob").SaveAsync("PO", new
            {
                PurchaseOrder = new
                {
                    Id = id,
                    Title = "More paper",
                    PurchaseOrderLine = new[] { new { Id = keptLine, PurchaseOrderId = "", Item = "A4", Quantity = 20 } }
                }
            });

            // Tuple equality compares the items, so this checks both success and that the id did
            // not change.
            Assert.Equal(Tuple.Create(true, id), saved);
            var order = (await Rows("select * from PurchaseOrder")).Single();
            Assert.Equal("More paper", order.Value<string>("Title"));
            Assert.Equal("PO0001", order.Value<string>("Code"));
            Assert.Equal("bob", order.Value<string>("UpdateUser"));
            Assert.NotNull(order.Value<string>("UpdateTime"));
            // Single proves that the left-out A3 line is gone.
            var line = (await Rows("select * from PurchaseOrderLine")).Single();
            Assert.Equal(keptLine, line.Value<string>("Id"));
            Assert.Equal(20, line.Value<int>("Quantity"));
            Assert.Equal("bob", line.Value<string>("UpdateUser"));
        }

        [Fact]
        public async Task SaveAsync_RefusedByTheDatabase_GivesFalseAndItsMessage()
        {
            // Title is not null in the table, and this form gives no Title.
            var saved = await Forms("alice").SaveAsync(new { type = "PO", data = new { PurchaseOrder = new { Code = "X" } } });

            Assert.False(saved.Item1);
            Assert.Contains("NOT NULL constraint failed: PurchaseOrder.Title", saved.Item2);
        }

        [Fact]
        public async Task DeleteAsync_SetsStatusFourOnlyForAFormOfAKnownType()
        {
            var forms = Forms("alice");
            var id = (await forms.SaveAsync(NewForm())).Item2;

            Assert.True(await forms.DeleteAsync(new { type = "PO", formId = id }));
            Assert.Equal(4, (await Rows("select status from PurchaseOrder")).Single().Value<int>("status"));
            // An id that matches no row gives false rather than an error.
            Assert.False(await forms.DeleteAsync(new { type = "PO", formId = "unknown" }));
            // SO is no flow type. ThrowsAsync<Exception> matches only the exact type Exception,
            // not a subclass of it.
            var error = await Assert.ThrowsAsync<Exception>(() => forms.DeleteAsync(new { type = "SO", formId = id }));
            Assert.Equal("Table Name is not defined.", error.Message);
        }

        [Fact]
        public void GenerateCode_CountsEachPrefixOnItsOwn()
        {
            var forms = Forms("alice");

            Assert.Equal("PO0001", forms.GenerateCode("form_code", "PO", ""));
            Assert.Equal("PO0002", forms.GenerateCode("form_code", "PO", ""));
            // A different prefix and middlefix form a different key, so this count starts again at
            // 1, with the middlefix placed between the prefix and the number.
            Assert.Equal("SO-0001", forms.GenerateCode("form_code", "SO", "-"));
        }

        [Fact]
        public async Task GetFormDataAsync_ReadsAColumnThroughTheTopTableQueryWhenThereIsOne()
        {
            var forms = Forms("alice");
            var id = (await forms.SaveAsync(NewForm())).Item2;

            Assert.Equal("Paper", (await forms.GetFormDataAsync(id, "PO", "Title")).ToString());
            // An empty id gives null, not an error.
            Assert.Null(await forms.GetFormDataAsync("", "PO", "Title"));

            var db = _services.GetRequiredService<IFlowDbStore>();
            // This QuerySql upper-cases Title, so PAPER shows that the read went through the query
            // rather than the plain table.
            db.FormTableDefines.Find("po-main").QuerySql = "select Id, upper(Title) as Title from PurchaseOrder";
            await db.SaveChangesAsync();
            Assert.Equal("PAPER", (await forms.GetFormDataAsync(id, "PO", "Title")).ToString());
        }

        private static object NewForm()
        {
            // The array is object[] because the two rows are different anonymous types: one has an
            // empty PurchaseOrderId and the other has no such property.
            var lines = new object[]
            {
                new { PurchaseOrderId = "", Item = "A4", Quantity = 10 },
                new { Item = "A3", Quantity = 2 }
            };
            return new { type = "PO", data = new { PurchaseOrder = new { Title = "Paper", Amount = 12345678.91m, PurchaseOrderLine = lines } } };
        }

        private IFlowFormService Forms(string userId)
        {
            // Signing in first means the service is resolved with the given user already on the
            // HttpContext.
            Program.SignIn(_services, userId);
            return _services.GetRequiredService<IFlowFormService>();
        }

        private async Task<JToken[]> Rows(string sql)
        {
            var query = await _services.GetRequiredService<IRawSql>().SqlQueryAsync(sql, "rows");
            return query["rows"].ToArray();
        }
    }
}
