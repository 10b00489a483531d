// RSSDataAdapter: fills DataSets from feed commands; RSSProviderFactory: creates the provider's objects.
using System.Data.Common;

namespace System.Data.CData.RSS {
	/// <summary>
	/// These attributes tie the adapter to its design-time support types for the designer and the
	/// toolbox.
	/// </summary>
	[System.ComponentModel.Designer(typeof(RSSDataAdapterDesigner)), System.ComponentModel.ToolboxItem(typeof(RSSDataAdapterToolboxItem))]
	public sealed class RSSDataAdapter : DbDataAdapter {
		public RSSDataAdapter() { }

		/// <summary>
		/// The command becomes SelectCommand, which the inherited Fill uses to read the rows.
		/// </summary>
		public RSSDataAdapter(RSSCommand selectCommand) { SelectCommand = selectCommand; }

		/// <summary>
		/// Chains through the command constructor, so the text and connection end up in
		/// SelectCommand.
		/// </summary>
		public RSSDataAdapter(string selectCommandText, RSSConnection connection) : this(new RSSCommand(selectCommandText, connection)) { }

		/// <summary>
		/// Builds a new RSSConnection from the string, then follows the same chain as the
		/// text-and-connection constructor.
		/// </summary>
		public RSSDataAdapter(string selectCommandText, string connectionString) : this(selectCommandText, new RSSConnection(connectionString)) { }
	}

	public sealed class RSSProviderFactory : DbProviderFactory {
		/// <summary>
		/// A public static Instance field is the form DbProviderFactories looks for to obtain a
		/// provider's factory.
		/// </summary>
		public static readonly RSSProviderFactory Instance = new RSSProviderFactory();

		/// <summary>
		/// Each Create method returns a new, unconfigured object of the matching provider type.
		/// </summary>
		public override DbConnection CreateConnection() { return new RSSConnection(); }
		public override DbCommand CreateCommand() { return new RSSCommand(); }
		public override DbParameter CreateParameter() { return new RSSParameter(); }
		public override DbDataAdapter CreateDataAdapter() { return new RSSDataAdapter(); }
		public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new RSSConnectionStringBuilder(); }
	}
}
