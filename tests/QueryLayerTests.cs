// The query layer's rules: joins, sub-queries, criteria, aggregates, DISTINCT, OFFSET, CASE and expressions.
using System.Linq;
using Xunit;

public class QueryLayerTests
{
	/// <summary>
	/// The helper runs the query on the shared Rss connection and keeps the first value of each
	/// row.
	/// </summary>
	static object[] Column(string sql) => ProviderTests.Query(ProviderTests.Rss, sql).Select(r => r[0]).ToArray();

	[Fact]
	public void Criteria()
	{
		// The LIKE pattern with a leading % matches by suffix; ORDER BY fixes the order the
		// assertion compares.
		Assert.Equal(new object[] { "n1", "n3" }, Column("SELECT guid FROM [Example News] WHERE Link LIKE '%.html' ORDER BY guid"));
		Assert.Equal(new object[] { "n2" }, Column("SELECT guid FROM [Example News] WHERE NOT (DcCreator = 'Ann')"));
		// BETWEEN takes date strings, and here the upper bound has a time of day. IN and AND must
		// both hold for a row to be kept.
		Assert.Equal(new object[] { "n1", "n2" }, Column("SELECT guid FROM [Example News] WHERE guid IN ('n1', 'n2') AND PubDate BETWEEN '2026-12-01' AND '2026-12-08 23:00'"));
		// A row whose EnclosureUrl is null passes through the IS NULL branch even when its length
		// test fails.
		Assert.Equal(new object[] { "n2", "n3" }, Column("SELECT guid FROM [Example News] WHERE EnclosureUrl IS NULL OR EnclosureLength > 5000"));
	}

	[Fact]
	public void ABooleanComparesWithANumberAsOneOrZero()
	{
		// A boolean column compares with 1 as true and with 0 as false; the count of 1 means
		// exactly one column has IsKey set.
		Assert.Equal(new object[] { "guid" }, Column("SELECT ColumnName FROM sys_tablecolumns WHERE IsKey = 1"));
		Assert.Equal(new object[] { 1 }, Column("SELECT COUNT(*) FROM sys_tablecolumns WHERE IsKey <> 0"));
	}

	[Fact]
	public void AWhereColumnOfTheTableIsNotTakenOverByAFormulaAlias()
	{
		// Category in WHERE refers to the table's own column, not to the alias on
		// UPPER(DcCreator). An alias that names no column, like k, does resolve to the formula.
		Assert.Equal(new object[] { "BOB" }, Column("SELECT UPPER(DcCreator) AS Category, Title FROM [Example News] WHERE Category = 'weather'"));
		Assert.Equal(new object[] { "BOB" }, Column("SELECT UPPER(DcCreator) AS k FROM [Example News] WHERE k = 'BOB'"));
	}

	[Fact]
	public void AggregatesGroupByHavingAndEmptyInput()
	{
		// HAVING keeps only groups with more than one item, so exactly one author row remains.
		var rows = ProviderTests.Query(ProviderTests.Rss, "SELECT DcCreator, COUNT(*), MAX(PubDate) FROM [Example News] GROUP BY DcCreator HAVING COUNT(*) > 1");
		Assert.Equal("Ann", rows.Single()[0]);
		Assert.Equal(2, rows.Single()[1]);
		// COUNT(*) over no matching rows still gives one row, with value 0.
		Assert.Equal(new object[] { 0 }, Column("SELECT COUNT(*) FROM [Example News] WHERE guid = 'none'"));
		Assert.Equal(new object[] { 2 }, Column("SELECT COUNT(DISTINCT DcCreator) FROM [Example News]"));
	}

	[Fact]
	public void JoinsAndSubQueries()
	{
		// A self-join on the author pairs each of that author's two items with both, giving 2 × 2
		// = 4 rows.
		Assert.Equal(new object[] { "n1", "n1", "n3", "n3" }, Column("SELECT a.guid FROM [Example News] a INNER JOIN [Example News] b ON a.DcCreator = b.DcCreator WHERE a.DcCreator = 'Ann' ORDER BY a.guid"));
		// LEFT JOIN keeps all three left rows even though only one has a match.
		Assert.Equal(3, Column("SELECT a.guid FROM [Example News] a LEFT JOIN (SELECT guid FROM [Example News] WHERE guid = 'n1') b ON a.guid = b.guid").Length);
		Assert.Equal(new object[] { "n3" }, Column("SELECT guid FROM [Example News] WHERE PubDate = (SELECT MAX(PubDate) FROM [Example News])"));
		// The correlated NOT EXISTS keeps only an item whose author has no other item.
		Assert.Equal(new object[] { "n2" }, Column("SELECT guid FROM [Example News] n WHERE NOT EXISTS (SELECT 1 FROM [Example News] m WHERE m.DcCreator = n.DcCreator AND m.guid <> n.guid)"));
	}

	[Fact]
	public void DistinctOffsetCaseAndExpressions()
	{
		// ORDER BY 1 sorts by the first select column.
		Assert.Equal(new object[] { "Ann", "Bob" }, Column("SELECT DISTINCT DcCreator FROM [Example News] ORDER BY 1"));
		Assert.Equal(new object[] { "n2" }, Column("SELECT guid FROM [Example News] ORDER BY guid LIMIT 1 OFFSET 1"));
		// A null EnclosureLength fails the comparison and falls to ELSE.
		Assert.Equal(new object[] { "big", "none", "none" }, Column("SELECT CASE WHEN EnclosureLength > 1000 THEN 'big' ELSE 'none' END FROM [Example News]"));
		// The product comes back as a long, so 1200 * 2 must equal 2400L.
		Assert.Equal(new object[] { 2400L }, Column("SELECT EnclosureLength * 2 FROM [Example News] WHERE guid = 'n1'"));
		// With string operands, + concatenates, and ORDER BY may use the select alias.
		Assert.Equal(new object[] { "n1-Ann" }, Column("SELECT guid + '-' + DcCreator AS k FROM [Example News] ORDER BY k LIMIT 1"));
	}

	[Fact]
	public void FunctionsRunInColumnsWhereAndOrderBy()
	{
		// ENDSWITH yields a number compared with 1, and ORDER BY LEN(Title) DESC puts the longer
		// title first.
		Assert.Equal(new object[] { "TEAM WINS FINAL", "MARKETS RISE" }, Column("SELECT UPPER(Title) FROM [Example News] WHERE ENDSWITH(Link, '.html') = 1 ORDER BY LEN(Title) DESC"));
		Assert.Equal(new object[] { 2 }, Column("SELECT DAYOFWEEK(PubDate) FROM [Example News] WHERE guid = 'n1'"));
		// A wrong argument count and an unknown name both fail at query time, with messages the
		// tests match in part.
		Assert.Contains("requires 1 argument", Assert.ThrowsAny<System.Exception>(() => Column("SELECT UPPER() FROM [Example News]")).Message);
		Assert.Contains("Unknown function", Assert.ThrowsAny<System.Exception>(() => Column("SELECT NOSUCH(Title) FROM [Example News]")).Message);
	}
}
