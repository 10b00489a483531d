// RSSCommand: a SQL statement, or a procedure, run on a feed connection; RSSParameter and RSSParameterCollection: its @name values.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using EvdeFen.Sql;

namespace System.Data.CData.RSS {
	[Designer(typeof(RSSCommandDesigner))]
	public sealed class RSSCommand : DbCommand {
		/// <summary>
		/// The one collection behind both Parameters and DbParameterCollection. Its entries are
		/// read when a command runs, not when they are added.
		/// </summary>
		private readonly RSSParameterCollection parameters = new RSSParameterCollection();

		public RSSCommand() { }

		public RSSCommand(string commandText) { CommandText = commandText; }

		public RSSCommand(string commandText, RSSConnection connection) {
			CommandText = commandText;
			Connection = connection;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; } = 60;
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; } = true;
		public override UpdateRowSource UpdatedRowSource { get; set; }

		/// <summary>
		/// Hides the base Connection with the typed one. DbConnection maps to it, and its setter
		/// throws InvalidCastException for a connection of any other type.
		/// </summary>
		public new RSSConnection Connection { get; set; }

		protected override DbConnection DbConnection {
			get { return Connection; }
			set { Connection = (RSSConnection)value; }
		}

		protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

		public new RSSParameterCollection Parameters { get { return parameters; } }

		protected override DbTransaction DbTransaction { get; set; }

		/// <summary>The statements run one after another; each is synchronous, so there is nothing to cancel or prepare.</summary>
		public override void Cancel() { }

		public override void Prepare() { }

		protected override DbParameter CreateDbParameter() { return new RSSParameter(); }

		/// <summary>
		/// Runs each statement of the text (a procedure's name with its parameters as arguments when the
		/// type is StoredProcedure); the reader has one result per statement.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
			if (Connection == null) throw new InvalidOperationException("The command has no connection.");
			// For StoredProcedure the text becomes EXEC name p = @p, and so on. For example, with
			// parameters @from and to, CommandText Proc gives EXEC Proc from = @from, to = @to.
			// Each argument points back to its own parameter, so the values arrive through the
			// dictionary below like any other @name.
			string text = CommandType == CommandType.StoredProcedure
				? "EXEC " + CommandText + " " + string.Join(", ", parameters.Cast<RSSParameter>().Select(p => p.ParameterName.TrimStart('@') + " = @" + p.ParameterName.TrimStart('@')))
				: CommandText;
			// Keys are stored without the leading @ and compared ignoring case, so @Id and id are
			// one key. When two parameters share a key, the later one wins.
			Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (RSSParameter parameter in parameters) values[parameter.ParameterName.TrimStart('@')] = parameter.Value;
			List<ColumnInfo[]> columns = new List<ColumnInfo[]>();
			List<List<object[]>> rows = new List<List<object[]>>();
			// A statement that failed to parse throws here. The statements before it in the same
			// text have already run, and their results are dropped along with the reader.
			foreach (SqlParser parser in SqlParser.ParseAll(text)) {
				if (parser.failedParseException != null) throw parser.failedParseException;
				ColumnInfo[] found;
				// ToList pulls every row now, so each statement finishes before the next one runs.
				// The columns and rows lists stay index-aligned, with one entry per statement.
				rows.Add(Connection.Execute(parser.GetStatement(), values, out found).ToList());
				columns.Add(found);
			}
			RSSDataReader reader = new RSSDataReader(columns, rows);
			// The handler reads Connection at the moment the reader closes, so it closes whichever
			// connection the command holds then.
			if ((behavior & CommandBehavior.CloseConnection) != 0) reader.Closed += delegate { Connection.Close(); };
			return reader;
		}

		public new RSSDataReader ExecuteReader() { return (RSSDataReader)ExecuteDbDataReader(CommandBehavior.Default); }

		public override int ExecuteNonQuery() {
			// Runs every statement and disposes the reader. It returns -1 whatever rows changed,
			// because no affected-row count is gathered.
			using (ExecuteDbDataReader(CommandBehavior.Default)) return -1;
		}

		public override object ExecuteScalar() {
			// Returns the first column of the first row of the first result. It returns null, not
			// DBNull, when that result has no rows or no columns.
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default)) return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
		}
	}

	public sealed class RSSParameter : DbParameter {
		public RSSParameter() { }

		public RSSParameter(string parameterName, object value) {
			ParameterName = parameterName;
			Value = value;
		}

		/// <summary>
		/// ResetDbType restores this same default. The command passes only names and values on, so
		/// DbType does not change how a statement runs.
		/// </summary>
		public override DbType DbType { get; set; } = DbType.String;
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; } = "";
		public override int Size { get; set; }
		public override string SourceColumn { get; set; } = "";
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
		public override object Value { get; set; }
		public override void ResetDbType() { DbType = DbType.String; }
	}

	public sealed class RSSParameterCollection : DbParameterCollection {
		private readonly List<RSSParameter> items = new List<RSSParameter>();

		public override int Count { get { return items.Count; } }
		public override object SyncRoot { get { return items; } }

		/// <summary>
		/// Returns the new index. The cast throws InvalidCastException for any other parameter
		/// type.
		/// </summary>
		public override int Add(object value) {
			items.Add((RSSParameter)value);
			return items.Count - 1;
		}

		/// <summary>
		/// Returns the parameter itself rather than an index, so callers can keep setting its
		/// properties.
		/// </summary>
		public RSSParameter Add(RSSParameter parameter) {
			items.Add(parameter);
			return parameter;
		}

		public override void AddRange(Array values) { foreach (object value in values) Add(value); }
		public override void Clear() { items.Clear(); }
		public override bool Contains(object value) { return items.Contains(value as RSSParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
		public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		protected override DbParameter GetParameter(int index) { return items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return items[Find(parameterName)]; }
		public override int IndexOf(object value) { return items.IndexOf(value as RSSParameter); }
		/// <summary>
		/// Ignores a leading @ on both sides and ignores case, the same rule the command uses for
		/// its value keys. It returns the first match, or -1 when there is none; a null name
		/// throws.
		/// </summary>
		public override int IndexOf(string parameterName) { return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase)); }
		public override void Insert(int index, object value) { items.Insert(index, (RSSParameter)value); }
		public override void Remove(object value) { items.Remove((RSSParameter)value); }
		public override void RemoveAt(int index) { items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { items.RemoveAt(Find(parameterName)); }
		protected override void SetParameter(int index, DbParameter value) { items[index] = (RSSParameter)value; }
		protected override void SetParameter(string parameterName, DbParameter value) { items[Find(parameterName)] = (RSSParameter)value; }

		/// <summary>
		/// Serves the name-based indexer and the name-based removal, which throw
		/// IndexOutOfRangeException for an unknown name instead of getting -1.
		/// </summary>
		private int Find(string parameterName) {
			int index = IndexOf(parameterName);
			if (index < 0) throw new IndexOutOfRangeException("No parameter named " + parameterName + ".");
			return index;
		}
	}
}
