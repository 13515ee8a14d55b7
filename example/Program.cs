/*
 * Recreates the example_fruit table and inserts one row alone and two more through the array
 * overload. It then prints every row in id order, and runs the same query again into a DataSet
 * table named fruit to print how many rows it holds.
 */
using PostgreSqlController.Postgresql;
using System;
using System.Data;

namespace PostgreSqlController.Example
{
    /// <summary>
    /// Writes three rows into a table and reads them back, on the server named by
    /// POSTGRESQL_CONNECTION_STRING (the same setting as the tests).
    /// </summary>
    public static class Program
    {
        private static PostgreSqlCommand Insert(int Id, string Name)
        {
            var command = new PostgreSqlCommand("INSERT INTO example_fruit VALUES (@id, @name)");
            command.AddParameter("id", Id);
            command.AddParameter("name", Name);
            return command;
        }

        public static void Main()
        {
            string connectionString = Environment.GetEnvironmentVariable("POSTGRESQL_CONNECTION_STRING")
                ?? "Host=localhost;Port=5432;Database=postgres;Username=postgres;Password=postgres";
            using (var access = new PostgreSqlAccess(connectionString))
            {
                // Dropping the table first lets the example run again, since CREATE TABLE would
                // fail on a table left over from an earlier run.
                access.ExecuteSQLNoneQuery(new PostgreSqlCommand("DROP TABLE IF EXISTS example_fruit"));
                access.ExecuteSQLNoneQuery(new PostgreSqlCommand("CREATE TABLE example_fruit (id int PRIMARY KEY, name text)"));
                access.ExecuteSQLNoneQuery(Insert(1, "apple"));
                access.ExecuteSQLNoneQuery(new[] { Insert(2, "banana"), Insert(3, "cherry") });

                var query = new PostgreSqlCommand("SELECT id, name FROM example_fruit ORDER BY id");
                foreach (DataRow row in access.ExecuteQuery(query).Rows)
                {
                    Console.WriteLine(row["id"] + " " + row["name"]);
                }
                // Starts as null; passing it by ref lets the call hand back a new set that holds
                // the result under the given table name.
                DataSet resultDataSet = null;
                access.ExecuteQuery(query, ref resultDataSet, "fruit");
                // Reads the result back by the name "fruit" passed above, so both names must
                // match; with three inserted rows this prints 3.
                Console.WriteLine("fruit rows: " + resultDataSet.Tables["fruit"].Rows.Count);
            }
        }
    }
}
