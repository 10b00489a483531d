// Schema files: CreateSchema writes one and its table is read back; tables and DOM scripts defined by .rsd files.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class SchemaTests
{
	static string TempFolder()
	{
		// Each folder has a unique name and is left behind after the test.
		string folder = Path.Combine(Path.GetTempPath(), "rsd-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	[Fact]
	public void CreateSchemaWritesAFileWhoseTableReadsLikeTheFeed()
	{
		string folder = TempFolder();
		// Adding Location to the Rss connection makes CreateSchema write News.rsd there and return
		// one row whose first value is "Success".
		var result = ProviderTests.Query(ProviderTests.Rss + ";Location=" + folder, "EXEC CreateSchema TableName='News'").Single();
		Assert.Equal("Success", result[0]);
		Assert.True(File.Exists(Path.Combine(folder, "News.rsd")));
		// A connection with only Location reads its tables from the .rsd files in that folder.
		string connection = "Location=" + folder;
		Assert.Equal("News", ProviderTests.Query(connection, "SELECT TableName FROM sys_tables").Single()[0]);
		// Rows are joined with "|" and compared in order, so the schema file must reproduce the
		// feed's values and row order.
		Assert.Equal(ProviderTests.Query(ProviderTests.Rss, "SELECT guid, Title, Category, PubDate FROM [Example News]").Select(r => string.Join("|", r)),
			ProviderTests.Query(connection, "SELECT guid, Title, Category, PubDate FROM News").Select(r => string.Join("|", r)));
		// A repeated element mapped without the delimited format keeps all its values: GetFeed asks for vector items.
		string file = Path.Combine(folder, "News.rsd");
		// The attribute is removed by plain text replacement in the written file.
		File.WriteAllText(file, File.ReadAllText(file).Replace("other:valueFormat=\"delimited\"", ""));
		Assert.Equal("business,markets", ProviderTests.Query(connection, "SELECT Category FROM News WHERE guid = 'n1'").Single()[0]);
	}

	[Fact]
	public void CreateSchemaReturnsFileDataWithoutWritingAndFailsWithoutColumnsOrPermission()
	{
		var row = ProviderTests.Query(ProviderTests.Rss, "EXEC CreateSchema TableName='News', WriteToFile='false'").Single();
		// With WriteToFile='false' nothing is written, and the second column holds the script as
		// UTF-8 text in base64.
		string script = Encoding.UTF8.GetString(Convert.FromBase64String((string)row[1]));
		Assert.Contains("other:xPath=\"item/guid\"", script);
		Assert.Contains("<api:call op=\"rssadoGetFeed\">", script);
		string folder = TempFolder();
		// The page has no items to map, so schema creation finds no columns.
		File.WriteAllText(Path.Combine(folder, "page.xml"), "<html><body/></html>");
		Assert.Contains("No columns were able to be identified", Assert.ThrowsAny<Exception>(() =>
			ProviderTests.Query("URI=" + Path.Combine(folder, "page.xml") + ";Location=" + folder, "EXEC CreateSchema TableName='News'")).Message);
		// An empty Location, a read-only connection and permissions limited to GetFeed each block
		// CreateSchema with their own message.
		Assert.Contains("The connection property 'Location' must be specified.", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(ProviderTests.Rss + ";Location=''", "EXEC CreateSchema TableName='News'")).Message);
		Assert.Contains("read-only", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(ProviderTests.Rss + ";Location=" + folder + ";ReadOnly=true", "EXEC CreateSchema TableName='News'")).Message);
		Assert.Contains("not permitted", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(ProviderTests.Rss + ";ProviderPermissions=GetFeed", "EXEC CreateSchema TableName='News'")).Message);
	}

	[Fact]
	public void DomScriptsReadItemsInBothRepeatModes()
	{
		string connection = "Location=" + ProviderTests.Data("dom");
		var items = ProviderTests.Query(connection, "SELECT Title, Creator, Url FROM Items");
		Assert.Equal(new object[] { "Markets rise", "Ann", "http://news.example.com/m.mp3" }, items[0]);
		// An item with no URL value yields null in that column.
		Assert.Equal(new object[] { "Rain expected", "Bob", null }, items[1]);
		Assert.Equal("a,b[1]", ProviderTests.Query(connection, "SELECT Title FROM Titles").Single()[0]);
	}

	[Fact]
	public void DomOpsReportTheirOwnErrors()
	{
		// Each op called without its required input fails with a message naming both the op and
		// the input.
		Assert.Contains("XPath required by DOMSearch", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(ProviderTests.Rss, "EXEC DOMSearch")).Message);
		Assert.Contains("Handle required by Close", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(ProviderTests.Rss, "EXEC Close")).Message);
		string folder = TempFolder();
		// The script searches the escaped text "<a><b/></a>" for /a/b and pushes DOMGet's result.
		// DOMGet is given no map:* attribute, and that is the error expected.
		File.WriteAllText(Path.Combine(folder, "Bad.rsd"), "<api:script xmlns:api=\"http://apiscript.com/ns?v1\"><api:info><attr name=\"A\"/></api:info>"
			+ "<api:set attr=\"text\" value=\"&lt;a&gt;&lt;b/&gt;&lt;/a&gt;\"/><api:script method=\"GET\"><api:call op=\"DOMSearch\"><api:set attr=\"xpath\" value=\"/a/b\"/>"
			+ "<api:call op=\"DOMGet\"><api:push/></api:call></api:call></api:script></api:script>");
		Assert.Contains("At least one entry for map:*", Assert.ThrowsAny<Exception>(() => ProviderTests.Query("Location=" + folder, "SELECT * FROM Bad")).Message);
	}
}
