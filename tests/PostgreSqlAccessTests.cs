/*
 * Tests PostgreSqlAccess against a live server. xUnit builds a new instance of this class for
 * every test, so each test gets a fresh connection and creates its own randomly named table, which
 * Dispose drops before closing the connection. The two helpers build a parameterized insert and
 * read the row count back through a query. The tests check connection failures, recovery after
 * failing statements, batches that are kept whole or not at all, and filling results into
 * DataTables and DataSets.
 */
using Npgsql;
using PostgreSqlController.Postgresql;
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace PostgreSqlController.Tests
{
    /// <summary>
    /// Runs against the PostgreSQL server named by POSTGRESQL_CONNECTION_STRING; each test gets a
    /// table of its own.
    /// </summary>
    public class PostgreSqlAccessTests : IDisposable
    {
        private static readonly string ConnectionString = Environment.GetEnvironmentVariable("POSTGRESQL_CONNECTION_STRING")
            ?? "Host=localhost;Port=5432;Database=postgres;Username=postgres;Password=postgres";
        private readonly PostgreSqlAccess access = new PostgreSqlAccess(ConnectionString);
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, so with the letter prefix the name works
        /// as an unquoted identifier.
        /// </summary>
        private readonly string table = "test_" + Guid.NewGuid().ToString("N");

        public PostgreSqlAccessTests()
        {
            access.ExecuteSQLNoneQuery(new PostgreSqlCommand("CREATE TABLE " + table + " (id int PRIMARY KEY, name text)"));
        }
        public void Dispose()
        {
            // The drop runs before Dispose because it needs the connection that Dispose closes.
            access.ExecuteSQLNoneQuery(new PostgreSqlCommand("DROP TABLE " + table));
            access.Dispose();
        }

        private PostgreSqlCommand Insert(int Id, string Name)
        {
            var command = new PostgreSqlCommand("INSERT INTO " + table + " VALUES (@id, @name)");
            command.AddParameter("id", Id);
            command.AddParameter("name", Name);
            return command;
        }
        private long Count()
        {
            // count(*) returns bigint, which arrives as a long, hence the cast.
            return (long)access.ExecuteQuery(new PostgreSqlCommand("SELECT count(*) FROM " + table)).Rows[0][0];
        }

        [Fact]
        public void ConnectsByPartsAndKeepsTheReasonOfAFailedConnection()
        {
            var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            using (var byParts = new PostgreSqlAccess(builder.Host, builder.Database, builder.Username, builder.Password, builder.Port))
            {
                Assert.Equal(builder.Database, byParts.ExecuteQuery(new PostgreSqlCommand("SELECT current_database()")).Rows[0][0]);
            }
            // A wrong password must surface as the server's own PostgresException rather than a
            // wrapped one.
            var thrown = Assert.Throws<PostgresException>(() => new PostgreSqlAccess(builder.Host, builder.Database, builder.Username, builder.Password + "-wrong", builder.Port));
            Assert.Equal(PostgresErrorCodes.InvalidPassword, thrown.SqlState);
            // The same exception object must also be stored in the static property, since the
            // failed constructor returns no instance.
            Assert.Same(thrown, PostgreSqlAccess.ConnectionFailReason);
        }

        [Fact]
        public void FailingStatementLeavesNothingAndTheConnectionWorksOn()
        {
            access.ExecuteSQLNoneQuery(Insert(1, "a"));
            // The second row repeats id 1, so the whole statement fails and row 2 is not kept
            // either; the final count of 2 means ids 1 and 3.
            Assert.Throws<PostgresException>(() => access.ExecuteSQLNoneQuery(new PostgreSqlCommand("INSERT INTO " + table + " VALUES (2, 'b'), (1, 'duplicate')")));
            access.ExecuteSQLNoneQuery(Insert(3, "c"));
            Assert.Equal(2, Count());
        }

        [Fact]
        public void StatementOnALostConnectionReportsThatItIsNotOpen()
        {
            using (var lost = new PostgreSqlAccess(ConnectionString))
            {
                var terminate = new PostgreSqlCommand("SELECT pg_terminate_backend(@pid)");
                // The other connection kills this connection's backend by its process id, so lost
                // now holds a dead connection.
                terminate.AddParameter("pid", lost.ExecuteQuery(new PostgreSqlCommand("SELECT pg_backend_pid()")).Rows[0][0]);
                access.ExecuteQuery(terminate);
                Assert.ThrowsAny<Exception>(() => lost.ExecuteSQLNoneQuery(new PostgreSqlCommand("SELECT 1")));
                // The first statement on the dead connection may fail in any way, but the next
                // must report that the connection is not open.
                var thrown = Assert.Throws<InvalidOperationException>(() => lost.ExecuteSQLNoneQuery(new PostgreSqlCommand("SELECT 1")));
                Assert.Contains("not open", thrown.Message);
            }
        }

        /// <summary>
        /// Yields one insert and then throws while being enumerated, so the batch fails after id 4
        /// has already been sent.
        /// </summary>
        private IEnumerable<PostgreSqlCommand> InsertThenFail()
        {
            yield return Insert(4, "d");
            throw new InvalidOperationException("sequence failed");
        }
        [Fact]
        public void BatchIsCommittedTogetherOrNotAtAll()
        {
            access.ExecuteSQLNoneQuery(new[] { Insert(1, "a"), Insert(2, "b") });
            Assert.Equal(2, Count());
            // The duplicate id 1 fails this batch, and id 3 from the same batch must not be kept
            // either.
            Assert.Throws<PostgresException>(() => access.ExecuteSQLNoneQuery(new[] { Insert(3, "c"), Insert(1, "duplicate") }));
            Assert.Throws<InvalidOperationException>(() => access.ExecuteSQLNoneQuery(InsertThenFail()));
            Assert.Equal(2, Count());
        }

        [Fact]
        public void ParameterizedQueryFillsJustTheMatchingRows()
        {
            access.ExecuteSQLNoneQuery(new[] { Insert(1, "a"), Insert(2, "b"), Insert(3, "c") });
            var query = new PostgreSqlCommand("SELECT name FROM " + table + " WHERE id >= @from ORDER BY id");
            query.AddParameter("from", 2);
            DataTable result = access.ExecuteQuery(query);
            // With @from set to 2, only ids 2 and 3 match, giving "b" then "c".
            Assert.Equal(new object[] { "b", "c" }, new[] { result.Rows[0][0], result.Rows[1][0] });
            Assert.Equal(2, result.Rows.Count);
        }

        [Fact]
        public void QueryIntoDataSetMakesANewSetAndRefusesATakenName()
        {
            // RETURNING makes the insert produce a row, so it can run as a query.
            var insert = new PostgreSqlCommand("INSERT INTO " + table + " VALUES (1, 'a') RETURNING name");
            DataSet resultDataSet = null;
            access.ExecuteQuery(insert, ref resultDataSet, "inserted");
            Assert.Equal("a", resultDataSet.Tables["inserted"].Rows[0][0]);
            access.ExecuteSQLNoneQuery(new PostgreSqlCommand("DELETE FROM " + table));
            // The set already holds a table named "inserted", so the second call must fail; the
            // count of 0 after the earlier DELETE shows it added no row.
            Assert.Throws<ArgumentException>(() => access.ExecuteQuery(insert, ref resultDataSet, "inserted"));
            Assert.Equal(0, Count());
        }

        [Fact]
        public void CommitAndRollBackWithNothingPendingChangeNothing()
        {
            access.ExecuteSQLNoneQuery(Insert(1, "a"));
            // Each single statement is settled on its own, so neither call may undo or disturb id
            // 1.
            access.RollBack();
            access.Commit();
            Assert.Equal(1, Count());
            var other = new PostgreSqlAccess(ConnectionString);
            other.Dispose();
            // A second Dispose must not throw.
            other.Dispose();
        }
    }
}
