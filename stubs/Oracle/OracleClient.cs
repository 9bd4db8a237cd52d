// Stand-in for the Oracle managed client (Oracle.ManagedDataAccess.Client): the platform's Oracle
// databases are not here, so a query is answered, like the host's SQL, by the first query entry of
// the host store whose match occurs in its text, and kept with its parameters in the statements.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        public OracleConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; private set; }
        public ConnectionState State { get; private set; } = ConnectionState.Closed;
        public void Open() { State = ConnectionState.Open; }
        public void Close() { State = ConnectionState.Closed; }
        public void Dispose() { Close(); }
    }

    public class OracleParameter
    {
        public OracleParameter(string name, object value) { ParameterName = name; Value = value; }
        public string ParameterName { get; private set; }
        public object Value { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
    }

    public class OracleCommand
    {
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }
        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        /// <summary>Keeps the statement with its parameters and answers it as the host's SQL does.</summary>
        internal DataTable Answer()
        {
            return Jallevex.DAL.SqlNativeQuery.Answer(CommandText, Parameters.ToDictionary(p => ":" + p.ParameterName.TrimStart(':'), p => p.Value));
        }
    }

    public class OracleDataAdapter
    {
        public OracleDataAdapter(string selectCommandText, OracleConnection connection) { SelectCommand = new OracleCommand(selectCommandText, connection); }
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
        public OracleCommand SelectCommand { get; set; }

        /// <summary>Adds the answer's rows to the table; returns their count.</summary>
        public int Fill(DataTable table)
        {
            DataTable answer = SelectCommand.Answer();
            table.Merge(answer, false, MissingSchemaAction.Add);
            return answer.Rows.Count;
        }
    }
}
