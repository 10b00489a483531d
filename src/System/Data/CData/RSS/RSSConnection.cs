// RSSConnection: a connection to a feed: its connection string, Open and Close, TestConnection, commands and GetSchema.
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using EvdeFen.Sql;
using rro230o;

namespace System.Data.CData.RSS {
	[Designer(typeof(RSSConnectionDesigner)), ToolboxItem(typeof(RSSConnectionToolboxItem))]
	public sealed class RSSConnection : DbConnection {
		/// <summary>
		/// Setting ConnectionString replaces this builder with a new one rather than updating it,
		/// and a null string is treated as empty.
		/// </summary>
		private RSSConnectionStringBuilder builder = new RSSConnectionStringBuilder();
		/// <summary>
		/// Non-null exactly while the connection is open. State is derived from it, and Open and
		/// Close set it together with access.
		/// </summary>
		private FeedConnection connection;
		private IDataAccess access;

		public RSSConnection() { }

		public RSSConnection(string connectionString) { ConnectionString = connectionString; }

		[RefreshProperties(RefreshProperties.All)]
		public override string ConnectionString {
			get { return builder.ConnectionString; }
			set { builder = new RSSConnectionStringBuilder(value ?? ""); }
		}

		public override string Database { get { return "RSS"; } }

		/// <summary>
		/// Read from the builder on each call, so it follows later changes to ConnectionString.
		/// </summary>
		public override string DataSource { get { return builder.URI; } }

		public override string ServerVersion { get { return GetType().Assembly.GetName().Version.ToString(); } }

		public override ConnectionState State { get { return connection == null ? ConnectionState.Closed : ConnectionState.Open; } }

		/// <summary>
		/// Opens the connection: the engine's queries go through the data-access chain, with the query
		/// layer unless the SupportEnhancedSQL property turns it off.
		/// </summary>
		public override void Open() {
			// Opening twice does nothing and raises no second StateChange.
			if (connection != null) return;
			FeedConnection opened = new FeedConnection(builder);
			access = FeedEngine.CreateDataAccess(opened, EngineUtil.ParseBool(opened.GetConnectionProperty("supportenhancedsql"), true) ? DataAccessOptions.EnhancedQuery : DataAccessOptions.None);
			// Assigned only after the data access has been created, so a failure above leaves the
			// connection Closed.
			connection = opened;
			OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
		}

		public override void Close() {
			if (connection == null) return;
			// The builder is kept, so a later Open reconnects with the same settings.
			connection = null;
			access = null;
			OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
		}

		/// <summary>Checks that the feed can be read; fails with "Connection failed" when it cannot.</summary>
		public void TestConnection() {
			// Also works on a closed connection by building a temporary FeedConnection from the
			// current settings. State is not changed.
			FeedConnection test = connection ?? new FeedConnection(builder);
			FeedDataAccess.Run(test, "TESTCONNECTION", FeedDataAccess.FeedInput(test), null);
		}

		public override void ChangeDatabase(string databaseName) { throw new NotSupportedException("A feed connection has one database."); }

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException("Feeds are read-only: transactions are not supported."); }

		/// <summary>
		/// The command starts with no text, so CommandText must be set before it runs.
		/// </summary>
		protected override DbCommand CreateDbCommand() { return new RSSCommand(null, this); }

		protected override DbProviderFactory DbProviderFactory { get { return RSSProviderFactory.Instance; } }

		/// <summary>Runs one statement on the open connection.</summary>
		internal IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			if (connection == null) throw new InvalidOperationException("The connection is not open.");
			// Cleared before each statement so that messages from an earlier statement do not
			// carry over into this one.
			connection.Messages.Clear();
			// The rows may be produced lazily, and RSSCommand lists them before it runs the next
			// statement.
			return access.Execute(statement, parameters, out columns);
		}

		public override DataTable GetSchema() { return GetSchema("MetaDataCollections"); }

		public override DataTable GetSchema(string collectionName) { return GetSchema(collectionName, null); }

		/// <summary>
		/// MetaDataCollections, Tables (restricted by catalog, schema, table) and Columns (by catalog,
		/// schema, table, column), read from the system tables.
		/// </summary>
		public override DataTable GetSchema(string collectionName, string[] restrictionValues) {
			string[] filters;
			string table;
			if (string.Equals(collectionName, "MetaDataCollections", StringComparison.OrdinalIgnoreCase)) {
				DataTable collections = new DataTable("MetaDataCollections");
				collections.Columns.Add("CollectionName");
				collections.Columns.Add("NumberOfRestrictions", typeof(int));
				// These restriction counts match the lengths of the filter arrays below: 3 for
				// Tables and 4 for Columns.
				collections.Rows.Add("MetaDataCollections", 0);
				collections.Rows.Add("Tables", 3);
				collections.Rows.Add("Columns", 4);
				return collections;
			} else if (string.Equals(collectionName, "Tables", StringComparison.OrdinalIgnoreCase)) {
				table = "sys_tables";
				filters = new[] { "CatalogName", "SchemaName", "TableName" };
			} else if (string.Equals(collectionName, "Columns", StringComparison.OrdinalIgnoreCase)) {
				table = "sys_tablecolumns";
				filters = new[] { "CatalogName", "SchemaName", "TableName", "ColumnName" };
			} else {
				throw new ArgumentException("The collection '" + collectionName + "' is not one of MetaDataCollections, Tables and Columns.");
			}
			RSSCommand command = new RSSCommand("SELECT * FROM " + table, this);
			List<string> where = new List<string>();
			// Restrictions map to the filter names by position. Entries beyond the filter count
			// are ignored, and a null entry skips its filter. For example, Tables with {null,
			// null, "items"} gives SELECT * FROM sys_tables WHERE TableName = @TableName.
			for (int index = 0; restrictionValues != null && index < restrictionValues.Length && index < filters.Length; index++) {
				if (restrictionValues[index] == null) continue;
				where.Add(filters[index] + " = @" + filters[index]);
				// The value is passed as a parameter rather than written into the text, so a
				// restriction that contains quotes needs no escaping.
				command.Parameters.Add(new RSSParameter(filters[index], restrictionValues[index]));
			}
			if (where.Count > 0) command.CommandText += " WHERE " + string.Join(" AND ", where);
			// Collection names are matched ignoring case, and the returned table keeps the
			// caller's spelling as its name.
			DataTable result = new DataTable(collectionName);
			// GetSchema does not open the connection, so for Tables and Columns the connection
			// must already be open or Execute throws.
			using (DbDataReader reader = command.ExecuteReader()) result.Load(reader);
			return result;
		}
	}
}
