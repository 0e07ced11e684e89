// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the server side, which logs every batch and procedure
// call it receives (in memory and, when the connection string names one, to a log file),
// runs batches through TSqlWalker and answers procedure calls with nothing.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServer.StandIn
{
    /// <summary>The stand-in server's in-memory log of what it received.</summary>
    public static class StandInServer
    {
        /// <summary>Every batch and procedure call received, in order; lock on it when commands may run on other threads.</summary>
        public static readonly List<ReceivedCommand> Received = new List<ReceivedCommand>();

        /// <summary>Forgets what was received (under the lock).</summary>
        public static void Clear()
        {
            lock (Received)
            {
                Received.Clear();
            }
        }

        /// <summary>A copy of what was received (under the lock).</summary>
        public static ReceivedCommand[] Snapshot()
        {
            lock (Received)
            {
                return Received.ToArray();
            }
        }

        /// <summary>Logs a command, then runs it; answers its result sets.</summary>
        internal static List<DataTable> Execute(DbCommand command, string logFile, string sizeCount)
        {
            ReceivedCommand received = new ReceivedCommand(command);
            lock (Received)
            {
                Received.Add(received);
                if (!string.IsNullOrEmpty(logFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
                    File.AppendAllText(logFile, Trace(command), Encoding.UTF8);
                }
            }
            bool procedure = command.CommandType == CommandType.StoredProcedure;
            // Procedure calls return no result sets whatever the procedure does; SQL Server would
            // run it and return what it selects.
            List<DataTable> results = procedure ? new List<DataTable>() : TSqlWalker.Run(command.CommandText);
            bool sizeProcedure = procedure && TSqlWalker.Key(command.CommandText).Equals("pn_GetMaxSizeCount", StringComparison.OrdinalIgnoreCase);
            foreach (DbParameter parameter in command.Parameters)
            {
                if (parameter.Direction == ParameterDirection.ReturnValue)
                {
                    // Every return value is 0 here, where a real procedure sets its own.
                    parameter.Value = 0;
                }
                else if (parameter.Direction == ParameterDirection.Output)
                {
                    bool size = sizeProcedure && sizeCount != null && parameter.ParameterName.TrimStart('@').Equals("sizeCount", StringComparison.OrdinalIgnoreCase);
                    bool text = parameter.DbType == DbType.String || parameter.DbType == DbType.AnsiString || parameter.DbType == DbType.StringFixedLength || parameter.DbType == DbType.AnsiStringFixedLength;
                    // Output parameters get DBNull, except @sizeCount of pn_GetMaxSizeCount, which
                    // gets the configured count as text or int; a count that is not an integer
                    // throws FormatException for an int parameter.
                    parameter.Value = !size ? DBNull.Value : text ? sizeCount.Trim() : int.Parse(sizeCount, CultureInfo.InvariantCulture);
                }
            }
            return results;
        }

        /// <summary>A received command as lines of a server trace, ending with GO.</summary>
        private static string Trace(DbCommand command)
        {
            StringBuilder trace = new StringBuilder("-- " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + command.CommandType + Environment.NewLine);
            List<string> arguments = new List<string>();
            foreach (DbParameter parameter in command.Parameters)
            {
                string output = parameter.Direction == ParameterDirection.Input ? string.Empty : " OUTPUT";
                arguments.Add(parameter.ParameterName + " = " + Literal(parameter.Value) + output);
            }
            if (command.CommandType == CommandType.StoredProcedure)
            {
                trace.AppendLine("EXEC " + command.CommandText + " " + string.Join(", ", arguments));
            }
            else
            {
                arguments.ForEach(delegate(string argument) { trace.AppendLine("-- " + argument); });
                trace.AppendLine(command.CommandText);
            }
            return trace.AppendLine("GO").ToString();
        }

        /// <summary>A value written the way T-SQL would: NULL, N'text', 'ISO date', number.</summary>
        private static string Literal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }
            if (value is DateTime date)
            {
                return "'" + date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            if (value is bool flag)
            {
                return flag ? "1" : "0";
            }
            if (value is IFormattable && !(value is Guid))
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            return "N'" + value.ToString().Replace("'", "''") + "'";
        }
    }

    /// <summary>One batch or procedure call as the stand-in received it.</summary>
    public sealed class ReceivedCommand
    {
        internal ReceivedCommand(DbCommand command)
        {
            CommandText = command.CommandText;
            CommandType = command.CommandType;
            Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ParameterTypes = new Dictionary<string, DbType>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter parameter in command.Parameters)
            {
                Parameters[parameter.ParameterName ?? string.Empty] = parameter.Value;
                ParameterTypes[parameter.ParameterName ?? string.Empty] = parameter.DbType;
            }
        }

        public string CommandText { get; private set; }
        public CommandType CommandType { get; private set; }

        /// <summary>The parameters' names and their values at call time.</summary>
        public Dictionary<string, object> Parameters { get; private set; }

        /// <summary>The parameters' names and the types the caller gave them.</summary>
        public Dictionary<string, DbType> ParameterTypes { get; private set; }
    }

    /// <summary>The error the stand-in raises where SQL Server would refuse a batch.</summary>
    public sealed class StandInException : DbException
    {
        public StandInException(string message) : base(message)
        {
        }
    }
}
