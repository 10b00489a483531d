// NormalizingDataAccess: the top of the data-access chain: a query is normalized, then returns at most the connection's Max Rows rows.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	class NormalizingDataAccess : FeedDataAccess {
		public NormalizingDataAccess(IDataConnection connection, IDataAccess inner) : base(connection, inner) { }

		/// <summary>
		/// A query is first normalized with the options FeedEngine configures. Max Rows becomes the query's LIMIT when it has none or
		/// a larger one, so it also goes down to the feed when it can. What the normalizers recorded is told only when the
		/// query then fails.
		/// </summary>
		public override IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			List<Exception> errors = new List<Exception>();
			connection.Failed = null;
			NormalizationOption options = FeedEngine.Options.GetOption(DbOptions.NormalizationOptions) as NormalizationOption;
			if (statement is SqlQueryStatement && options != null) new SqlNormalizer(options, new Metadata(connection), errors).Normalize(statement);
			SqlSelectStatement select = statement as SqlSelectStatement;
			int maxRows = connection.Builder.MaxRows;
			if (select != null && maxRows > 0 && (select.GetLimit() < 0 || select.GetLimit() > maxRows)) select.SetLimit(maxRows);
			try {
				return inner.Execute(statement, parameters, out columns);
			} catch (Exception e) when (errors.Any(x => x.Message != e.Message)) {
				throw new OperationException(null, e.Message + " (normalization: " + string.Join("; ", errors.Select(x => x.Message).Where(x => x != e.Message).Distinct()) + ")", e);
			}
		}

		/// <summary>The columns of the connection's tables, for the normalizers; null for a table it does not list.</summary>
		private sealed class Metadata : IDataMetadata {
			private readonly FeedConnection connection;

			internal Metadata(FeedConnection connection) { this.connection = connection; }

			public ColumnInfo[] GetColumns(string catalog, string schema, string table) {
				string name = connection.Tables().FirstOrDefault(t => EngineUtil.EqualsIgnoreCase(t, table));
				return name == null ? null : connection.Columns(name);
			}
		}
	}
}
