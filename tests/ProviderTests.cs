// The provider's jobs as a user runs them: open, test, list tables and columns, SELECT from RSS and ATOM files.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.CData.RSS;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// SQL runs through the provider's ADO.NET classes against the feed files in the test's data
/// directory.
/// </summary>
public class ProviderTests
{
	internal static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
	internal static string Rss => "URI=" + Data("news.xml") + ";Format=RSS";

	/// <summary>
	/// Every row is fully read before the connection is disposed, and DBNull becomes null so that
	/// tests can assert with Assert.Null.
	/// </summary>
	internal static List<object[]> Query(string connectionString, string sql, params RSSParameter[] parameters)
	{
		using (var conn = new RSSConnection(connectionString))
		{
			conn.Open();
			var command = new RSSCommand(sql, conn);
			foreach (var p in parameters) command.Parameters.Add(p);
			var rows = new List<object[]>();
			using (var reader = command.ExecuteReader())
				while (reader.Read())
				{
					var values = new object[reader.FieldCount];
					reader.GetValues(values);
					rows.Add(values.Select(v => v is DBNull ? null : v).ToArray());
				}
			return rows;
		}
	}

	[Fact]
	public void SelectsItemsOfAnRssFileWithWhereOrderAndLimit()
	{
		// PubDate comes back as a DateTime, so the DESC ordering is by date and not by text.
		var rows = Query(Rss, "SELECT Title, Link, PubDate FROM [Example News] WHERE DcCreator = 'Ann' ORDER BY PubDate DESC");
		Assert.Equal(new[] { "Team wins final", "Markets rise" }, rows.Select(r => r[0]));
		Assert.Equal(new DateTime(2026, 12, 9, 20, 15, 0), rows[0][2]);
		// Without ORDER BY, LIMIT keeps the first two items in file order.
		Assert.Equal(new[] { "Markets rise", "Rain expected" }, Query(Rss, "SELECT Title FROM [Example News] LIMIT 2").Select(r => r[0]));
		var all = Query(Rss, "SELECT guid, Description, Category, EnclosureLength, FeedTitle FROM [Example News]");
		// The markup in Description stays as text, multiple categories are joined with a comma,
		// EnclosureLength is an int, and FeedTitle repeats the channel title on every row.
		Assert.Equal(new object[] { "n1", "Stocks <b>up</b> again", "business,markets", 1200, "Example News" }, all[0]);
		// An item without an enclosure gives null in EnclosureLength.
		Assert.Null(all[1][3]);
	}

	[Fact]
	public void SelectsEntriesOfAnAtomFile()
	{
		var rows = Query("URI=" + Data("atom.xml") + ";Format=ATOM", "SELECT id, Title, LinkHref, AuthorName FROM [Example Blog] ORDER BY Updated DESC");
		Assert.Equal(new object[] { "urn:e2", "Second thoughts", "http://blog.example.com/second", "Dan" }, rows[0]);
		Assert.Equal(2, rows.Count);
	}

	[Fact]
	public void ListsTablesAndColumnsThroughSqlAndGetSchema()
	{
		// There is exactly one table, named after the channel title.
		Assert.Equal("Example News", Query(Rss, "SELECT TableName FROM sys_tables").Single()[0]);
		var columns = Query(Rss, "SELECT ColumnName, DataTypeName, IsKey FROM sys_tablecolumns");
		// guid is listed first and is the only key column.
		Assert.Equal(new object[] { "guid", "string", true }, columns[0]);
		Assert.Contains(columns, c => (string)c[0] == "PubDate" && (string)c[1] == "datetime");
		Assert.Contains(columns, c => (string)c[0] == "FeedTitle");
		using (var conn = new RSSConnection(Rss))
		{
			conn.Open();
			Assert.Equal("Example News", conn.GetSchema("Tables").Rows[0]["TableName"]);
			// The third restriction is the table name; an unknown name yields zero rows rather
			// than an error.
			Assert.Equal(13, conn.GetSchema("Columns", new[] { null, null, "Example News" }).Rows.Count);
			Assert.Equal(0, conn.GetSchema("Columns", new[] { null, null, "Other" }).Rows.Count);
		}
	}

	[Fact]
	public void TestConnectionPassesForAFileAndFailsForAMissingOne()
	{
		using (var conn = new RSSConnection(Rss))
			conn.TestConnection();
		// A missing file in the data directory and a missing absolute path must both fail with
		// "Connection failed".
		using (var conn = new RSSConnection("URI=" + Data("missing.xml")))
			Assert.StartsWith("Connection failed", Assert.ThrowsAny<Exception>(() => conn.TestConnection()).Message);
		using (var conn = new RSSConnection("URI=/nowhere/feed.xml"))
			Assert.StartsWith("Connection failed", Assert.ThrowsAny<Exception>(() => conn.TestConnection()).Message);
	}

	[Fact]
	public void AdapterFactoryAndParametersWork()
	{
		var factory = RSSProviderFactory.Instance;
		using (var conn = factory.CreateConnection())
		{
			conn.ConnectionString = Rss;
			var command = factory.CreateCommand();
			command.Connection = conn;
			command.CommandText = "SELECT Title FROM [Example News] WHERE guid = @id";
			var p = factory.CreateParameter();
			p.ParameterName = "@id";
			p.Value = "n2";
			// The parameter is bound by its name, @id, and not by position.
			command.Parameters.Add(p);
			var adapter = factory.CreateDataAdapter();
			adapter.SelectCommand = command;
			var table = new DataTable();
			adapter.Fill(table);
			Assert.Equal("Rain expected", table.Rows.Cast<DataRow>().Single()["Title"]);
		}
	}

	[Fact]
	public void MaxRowsCapsTheRows()
	{
		// Max Rows caps the result at one row even when ORDER BY sorts every row.
		Assert.Single(Query(Rss + ";Max Rows=1", "SELECT Title FROM [Example News] ORDER BY Title DESC"));
	}

	[Fact]
	public void InlineTextIsParsedWhereTheOpTakesText()
	{
		// No URI is given; the text argument supplies the feed inline. An item holding only title
		// and guid yields the columns guid, Title and FeedTitle.
		var rows = Query("Format=RSS", "EXEC ListColumns text='<rss><channel><title>T</title><item><title>a</title><guid>1</guid></item></channel></rss>'");
		Assert.Equal(new[] { "guid", "Title", "FeedTitle" }, rows.Select(r => r[0]));
	}

	[Fact]
	public void UnknownTablesColumnsAndWritesFail()
	{
		Assert.Contains("Could not find the table", Assert.ThrowsAny<Exception>(() => Query(Rss, "SELECT * FROM Nope")).Message);
		Assert.Contains("Invalid column name", Assert.ThrowsAny<Exception>(() => Query(Rss, "SELECT Nope FROM [Example News]")).Message);
		// Writes must fail with a message saying the source is read-only.
		Assert.Contains("read-only", Assert.ThrowsAny<Exception>(() => Query(Rss, "DELETE FROM [Example News]")).Message);
		Assert.ThrowsAny<Exception>(() => Query(Rss, "SELEC Title FROM x"));
		// The "Could not resolve URI" message shows that an unreachable feed fails when the query
		// runs.
		Assert.Contains("Could not resolve URI", Assert.ThrowsAny<Exception>(() => Query("URI=/nowhere/feed.xml", "SELECT * FROM Feed")).Message);
	}
}
