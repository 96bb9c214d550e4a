using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Threading;
using Norvivia.Common;
using Norvivia.Common.Sql;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in (stubs/), reached by the C4PPConnectionString of App.config.
    /// </summary>
    public class SqlHelperTests
    {
        [Fact]
        public void BatchRunsParametersAndAddedCommandsAsTheLogonUser()
        {
            // A fresh Guid makes the note text unique to this run, so note_Get can only match the
            // rows added here.
            var text = Guid.NewGuid().ToString();
            // The assertion below expects both rows to carry this identity's name in column 1: one
            // row from the helper's own command and one from the added command.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("alice"), null);
            using (var sql = new SqlHelper("note_Add"))
            {
                sql.AddParam("Text", text);
                var added = new SqlCommand("note_Add");
                added.Parameters.AddWithValue("Text", text);
                // The added command brings its own parameters and runs in the same ExecuteNonQuery
                // call, which is why note_Get finds two notes.
                sql.AddCommand(added);
                Assert.True(sql.ExecuteNonQuery());
            }

            using (var sql = new SqlHelper("note_Get"))
            {
                sql.AddParam("Text", text);
                Assert.True(sql.ExecuteReader());
                var users = sql.FillMultiple(r => r.GetString(1));
                Assert.Equal(new[] { "alice", "alice" }, users);
            }
        }

        [Fact]
        public void ReadsFieldsNullsAndTheNextResult()
        {
            var key = Guid.NewGuid();
            using (var sql = new SqlHelper("sample_Values"))
            {
                sql.AddParam("Name", "Ada");
                sql.AddParam("Key", key);
                // sample_Rows is added as a second command, so its rows arrive as the second
                // result set, which MoveToNextResult reaches below.
                var rows = new SqlCommand("sample_Rows");
                rows.Parameters.AddWithValue("Count", 3);
                sql.AddCommand(rows);

                Assert.True(sql.ExecuteReader());
                Assert.True(sql.Read());
                Assert.Equal("Ada", sql.GetString("Name"));
                Assert.Equal(3, sql.GetInt32("Length"));
                Assert.Equal(key, sql.GetGuid("Key"));
                // GetString, GetValue and GetInt32 are expected to give null rather than throw,
                // both for Missing and for Nothing, which HasField reports is not in the result.
                Assert.Null(sql.GetString("Missing"));
                Assert.Null(sql.GetValue("Missing"));
                Assert.False(sql.HasField("Nothing"));
                Assert.Null(sql.GetInt32("Nothing"));
                // Read returns false once the single row of the first result has been consumed.
                Assert.False(sql.Read());

                Assert.True(sql.MoveToNextResult());
                Assert.True(sql.Read());
                Assert.Equal(1, sql.GetInt32("N"));
                // FillMultiple starts from the current position: the first Read already consumed N
                // = 1, so only 2 and 3 remain.
                Assert.Equal(new[] { 2, 3 }, sql.FillMultiple(r => r.GetInt32(0)));
            }
        }

        [Fact]
        public void ReusedHelperRunsTheCommandOnceAndReadsTheNewFields()
        {
            var text = Guid.NewGuid().ToString();
            using (var sql = new SqlHelper("note_Add"))
            {
                // AddParam is repeated before the second run, and note_Get must then find exactly
                // two notes, one for each ExecuteNonQuery.
                sql.AddParam("Text", text);
                sql.ExecuteNonQuery();
                sql.AddParam("Text", text);
                sql.ExecuteNonQuery();

                // Changing CommandText switches the same helper to another procedure, and the Text
                // field read below must belong to note_Get's result.
                sql.CommandText = "note_Get";
                sql.AddParam("Text", text);
                // GetDataReader's reader is disposed after FillMultiple. The lambda reads by name
                // through sql rather than through r.
                using (sql.GetDataReader())
                    Assert.Equal(new[] { text, text }, sql.FillMultiple(r => sql.GetString("Text")));

                // ClearParameters removes the Text value, so only Count goes to sample_Rows.
                sql.ClearParameters();
                sql.CommandText = "sample_Rows";
                sql.AddParam("Count", 1);
                Assert.True(sql.ExecuteReader());
                Assert.True(sql.Read());
                Assert.Equal(1, sql.GetInt32("N"));
            }
        }

        [Fact]
        public void TextCommandKeepsItsParametersBetweenTheStartAndEndCommands()
        {
            using (var sql = new SqlHelper("SELECT @Name"))
            {
                sql.CommandType = CommandType.Text;
                sql.AddParam("Name", "Ada");
                Assert.True(sql.ExecuteReader());
                Assert.Equal(new[] { "Ada" }, sql.FillMultiple(r => r.GetString(0)));
            }
        }

        [Fact]
        public void ModifiesAndSelectsAnObjectWithNestedFieldsAndMoney()
        {
            Order saved;
            // The helpers here get no procedure name, and Order's ModifyProcName and
            // SelectProcName attributes name order_Modify and order_Select. 123456789012345.67 has
            // 17 significant digits, more than a double holds exactly, so the round trip checks
            // that Total keeps its decimal value.
            using (var sql = new SqlHelper())
                saved = (Order)sql.ModifyObject(new Order { Total = 123456789012345.67m, Customer = new Customer { Name = "Ada" } });
            Assert.True(saved.Id > 0);

            using (var sql = new SqlHelper())
            {
                sql.AddParam("Order_Id", saved.Id);
                var loaded = (Order)sql.SelectObject(new Order());
                Assert.Equal(saved.Id, loaded.Id);
                Assert.Equal(123456789012345.67m, loaded.Total);
                // Customer's Name comes back inside the loaded Order through the DbReadInside
                // attribute on the Customer property.
                Assert.Equal("Ada", loaded.Customer.Name);
            }
        }

        [Fact]
        public void ReturnsTheStoredProcedureReturnValue()
        {
            // The first block passes the connection string itself and the second uses the helper's
            // default. Both must return A + B: 2 + 40 = 42 and 1 + 2 = 3.
            using (var sql = new SqlHelper("sample_Add", false, Config.GetConnectString("C4PPConnectionString")))
            {
                sql.AddParam("A", 2);
                sql.AddParam("B", 40);
                Assert.Equal(42, sql.ExecuteWithReturnValue());
            }

            using (var sql = new SqlHelper("sample_Add"))
            {
                sql.AddParam("A", 1);
                sql.AddParam("B", 2);
                Assert.Equal(3, sql.ExecuteWithReturnValue());
            }
        }

        [Fact]
        public void UserErrorBecomesSqlHelperExceptionAndRaisesTheEvent()
        {
            object raised = null;
            EventHandler handler = (sender, e) => raised = sender;
            // DbExceptionOccured is static, so the handler is removed in finally to keep it from
            // firing during other tests.
            SqlHelper.DbExceptionOccured += handler;
            try
            {
                using (var sql = new SqlHelper("sample_Fail"))
                {
                    sql.AddParam("Message", "Order is closed");
                    var ex = Assert.Throws<SqlHelperException>(() => sql.ExecuteNonQuery());
                    // Mono's SqlException repeats the server's message on a second line.
                    Assert.StartsWith("Order is closed", ex.Message);
                    Assert.Equal(50000, ((SqlException)ex.InnerException).Number);
                    Assert.Same(ex, raised);
                }
            }
            finally
            {
                SqlHelper.DbExceptionOccured -= handler;
            }
        }

        [Fact]
        public void SingleOrDefaultRejectsASecondRow()
        {
            using (var sql = new SqlHelper("sample_Rows"))
            {
                sql.AddParam("Count", 2);
                // Count 2 gives two rows, so SingleOrDefault must throw rather than return the
                // first.
                sql.GetDataReader();
                Assert.Throws<SqlHelperException>(() => sql.SingleOrDefault(r => r.GetInt32(0)));
            }
        }

        /// <summary>
        /// Order is mapped only through attributes, and Customer has no procedure attributes of its
        /// own and is reached through Order's Customer property.
        /// </summary>
        [SelectProcName("order_Select")]
        [ModifyProcName("order_Modify")]
        [DbTable("Order")]
        public class Order
        {
            [DbField("Id", false)]
            public int Id { get; set; }

            [DbField("Total", true)]
            public decimal? Total { get; set; }

            [DbField("Customer", false)]
            [DbReadInside(true)]
            public Customer Customer { get; set; } = new Customer();
        }

        public class Customer
        {
            [DbField("Name", true)]
            public string Name { get; set; }
        }
    }
}
