// Design time: the designers' change and removal rules on a design surface, the connection comparer, and RSSConnectionSupport's rewrite.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.CData.RSS;
using System.Data.Common;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio.Data.Framework.AdoDotNet;
using Microsoft.VisualStudio.Data.Services.SupportEntities;
using Xunit;

public class DesignTimeTests : IDisposable
{
	/// <summary>
	/// Every connection in these tests reads the same news.xml copied into a data folder beside the
	/// test binaries. The file is located from the application base directory, so the tests do not
	/// depend on the working directory.
	/// </summary>
	static readonly string Rss = "URI=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "news.xml") + ";Format=RSS";
	readonly DesignSurface surface = new DesignSurface();
	readonly IDesignerHost host;

	public DesignTimeTests()
	{
		// The load is started with a Form as the root component. Components added to the host's
		// container after this are sited, and being sited is what lets the designers under test
		// react to changes and removals.
		surface.BeginLoad(typeof(Form));
		host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
		// As the example host does: Mono caches attributes before the designer can filter them.
		((IComponentChangeService)host).ComponentAdded += (s, e) => TypeDescriptor.Refresh(e.Component);
	}

	public void Dispose() { surface.Dispose(); }

	/// <summary>
	/// Adding through the host's container sites the component and raises ComponentAdded, which
	/// runs the refresh registered in the constructor. The same instance is returned, so an Add
	/// call can be nested as another constructor's argument.
	/// </summary>
	T Add<T>(T component, string name) where T : IComponent { host.Container.Add(component, name); return component; }

	/// <summary>
	/// The value goes through the property descriptor rather than a plain assignment. For a sited
	/// component this reports the change to the change service, which is what the designers' change
	/// handlers listen to.
	/// </summary>
	static void Set(object component, string property, object value) { TypeDescriptor.GetProperties(component)[property].SetValue(component, value); }

	[Fact]
	public void CommandLosesOnlyItsOwnConnectionWhenThatIsRemoved()
	{
		var used = Add(new RSSConnection(Rss), "used");
		var other = Add(new RSSConnection(Rss), "other");
		var command = Add(new RSSCommand("SELECT 1", used), "command");
		// Removing a connection the command never held must leave the command's Connection
		// untouched.
		host.Container.Remove(other);
		Assert.Same(used, command.Connection);
		host.Container.Remove(used);
		Assert.Null(command.Connection);
	}

	[Fact]
	public void CommandParametersAreClearedOnlyWhenItsTextIsEmptiedOnAConnectedCommand()
	{
		var command = Add(new RSSCommand("SELECT 1", Add(new RSSConnection(Rss), "conn")), "command");
		command.Parameters.Add(new RSSParameter("a", 1));
		Set(command, "CommandText", "SELECT 2");
		Assert.Equal(1, command.Parameters.Count);
		Set(command, "CommandText", "");
		Assert.Equal(0, command.Parameters.Count);
		// This command's connection has no connection string and is not in the container. Emptying
		// its text keeps the parameter, so the clearing only happens on a connected command.
		var unconnected = Add(new RSSCommand("SELECT 1", new RSSConnection()), "unconnected");
		unconnected.Parameters.Add(new RSSParameter("a", 1));
		Set(unconnected, "CommandText", "");
		Assert.Equal(1, unconnected.Parameters.Count);
	}

	[Fact]
	public void AdapterRemovesAReplacedCommandOnlyWhenItIsHidden()
	{
		var adapter = Add(new RSSDataAdapter(), "adapter");
		var hidden = Add(new RSSCommand { DesignTimeVisible = false }, "hidden");
		var visible = Add(new RSSCommand(), "visible");
		// These are plain assignments that bypass the change service, so no designer reacts to
		// them. They only set the starting commands.
		adapter.SelectCommand = hidden;
		adapter.UpdateCommand = visible;
		// Replacing the commands through descriptors fires the change handlers. The hidden command
		// is removed from the container, so its Site becomes null, while the visible command stays
		// sited.
		Set(adapter, "SelectCommand", new RSSCommand());
		Set(adapter, "UpdateCommand", new RSSCommand());
		Assert.Null(hidden.Site);
		Assert.NotNull(visible.Site);
	}

	[Fact]
	public void AdapterClearsEverySlotOfARemovedCommandAndRemovesHiddenCommandsWithItself()
	{
		var adapter = Add(new RSSDataAdapter(), "adapter");
		var shared = Add(new RSSCommand(), "shared");
		var hidden = Add(new RSSCommand { DesignTimeVisible = false }, "hidden");
		// One command fills two slots, so removing it must clear both slots and not just the first
		// one found.
		adapter.SelectCommand = adapter.UpdateCommand = shared;
		adapter.InsertCommand = hidden;
		host.Container.Remove(shared);
		Assert.Null(adapter.SelectCommand);
		Assert.Null(adapter.UpdateCommand);
		Assert.Same(hidden, adapter.InsertCommand);
		// Removing the adapter also removes its hidden InsertCommand. That clears the slot and
		// unsites the command.
		host.Container.Remove(adapter);
		Assert.Null(adapter.InsertCommand);
		Assert.Null(hidden.Site);
	}

	/// <summary>
	/// The comparer takes the Visual Studio connection-properties wrapper, so each string is parsed
	/// by the provider's builder and wrapped.
	/// </summary>
	static IVsDataConnectionProperties Props(string connectionString) => new AdoDotNetConnectionProperties(new RSSConnectionStringBuilder(connectionString));

	[Fact]
	public void ComparerMatchesTheListedKeysOnly()
	{
		var comparer = new RSSConnectionEquivalencyComparer();
		// Key names and values both match regardless of letter case.
		Assert.True(comparer.Equals(Props("URI=a.xml;Format=RSS"), Props("uri=A.XML;format=rss")));
		// A key present on only one side makes the two connections differ, even though it is only
		// a row limit.
		Assert.False(comparer.Equals(Props("URI=a.xml"), Props("URI=a.xml;Max Rows=5")));
		Assert.False(comparer.Equals(Props("URI=a.xml"), Props("URI=b.xml")));
		// Proxy Password is not among the compared keys, so different values still count as the
		// same connection.
		Assert.True(comparer.Equals(Props("URI=a.xml;Proxy Password=x"), Props("URI=a.xml;Proxy Password=y")));
	}

	/// <summary>A connection that hands out commands on a feed connection and keeps the last one, so the text the host ran can be read.</summary>
	sealed class Recording : DbConnection
	{
		readonly RSSConnection inner = new RSSConnection(Rss);
		public RSSCommand Last;
		/// <summary>
		/// The setter ignores writes, so the inner feed connection keeps its string whatever the
		/// support class assigns.
		/// </summary>
		public override string ConnectionString { get => inner.ConnectionString; set { } }
		public override string Database => inner.Database;
		public override string DataSource => inner.DataSource;
		public override string ServerVersion => inner.ServerVersion;
		public override ConnectionState State => inner.State;
		public override void ChangeDatabase(string databaseName) { }
		public override void Close() => inner.Close();
		public override void Open() => inner.Open();
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => null;
		/// <summary>
		/// Each command the support class asks for is kept in Last and bound to the inner
		/// connection, so its final CommandText can be read once execution is over.
		/// </summary>
		protected override DbCommand CreateDbCommand() => Last = new RSSCommand(null, inner);
	}

	static string Ran(DbConnection connection, string sql)
	{
		connection.Open();
		var support = new RSSConnectionSupport();
		support.Initialize(connection);
		// Execution errors are swallowed because only the text that reached the command is
		// checked. For a connection that is not a Recording this returns null.
		try { support.Execute(sql, DataCommandType.Text, null, 30).Dispose(); } catch (Exception) { }
		return (connection as Recording)?.Last.CommandText;
	}

	[Fact]
	public void ConnectionSupportRebuildsEachStatementWithTheQuotesOfSysSqlinfo()
	{
		// With a plain connection Ran returns null and hides errors, so this run only exercises
		// opening, initializing and executing against the real feed.
		using (var feed = new RSSConnection(Rss))
			Ran(feed, "SELECT NAME FROM sys_sqlinfo");
		// Each statement is reparsed and rewritten with bracket quoting, and the statements are
		// rejoined with ';' and no space.
		Assert.Equal("SELECT [Title] FROM [Example News];SELECT [NAME] FROM [sys_sqlinfo]", Ran(new Recording(), "SELECT Title FROM \"Example News\"; SELECT NAME FROM sys_sqlinfo"));
		// The second statement does not parse, so the whole text passes through unchanged,
		// including the valid first statement.
		Assert.Equal("SELECT Title FROM x; SELECT FROM", Ran(new Recording(), "SELECT Title FROM x; SELECT FROM"));
	}
}
