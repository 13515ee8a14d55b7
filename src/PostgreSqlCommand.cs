/*
 * Holds a command text and its parameters, and turns them into an NpgsqlCommand bound to a given
 * connection and, optionally, a transaction.
 */
using Npgsql;
using FenvatroUtility.DataBases;

namespace PostgreSqlController.Postgresql
{
    public class PostgreSqlCommand : DataBaseCommandPackBase
    {
        public PostgreSqlCommand(string DataBaseCommand)
        {
            SetCommandBody(DataBaseCommand);
        }
        public NpgsqlCommand ToExecutableCommand(ref NpgsqlConnection npgsqlConnection)
        {
            NpgsqlCommand npgsqlcommand = new NpgsqlCommand(CommandBody, npgsqlConnection);
            foreach (var parameter in CommandParameters)
            {
                // Each parameter is copied by name and value only, so Npgsql infers the database
                // type from the value's runtime type.
                npgsqlcommand.Parameters.Add(new NpgsqlParameter(parameter.ParameterName, parameter.ParameterValue));
            }
            return npgsqlcommand;
        }
        /// <summary>
        /// Same as the overload above, but the command is enlisted in the given transaction. The
        /// non-query methods use this form.
        /// </summary>
        public NpgsqlCommand ToExecutableCommand(ref NpgsqlConnection npgsqlConnection,ref NpgsqlTransaction npgsqlTransaction)
        {
            NpgsqlCommand npgsqlcommand = new NpgsqlCommand(CommandBody, npgsqlConnection, npgsqlTransaction);
            foreach (var parameter in CommandParameters)
            {
                npgsqlcommand.Parameters.Add(new NpgsqlParameter(parameter.ParameterName, parameter.ParameterValue));
            }
            return npgsqlcommand;
        }
    }
}
