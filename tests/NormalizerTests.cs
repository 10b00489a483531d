// SqlNormalizer and its normalizers, by family: joins, criteria, aliases, grouping and constant columns; through queries and directly.
using System;
using System.Collections.Generic;
using System.Data.CData.RSS;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvdeFen.Sql;
using rro230o;
using Xunit;

public class NormalizerTests
{
	/// <summary>
	/// Takes the first column of each row the provider's query returns.
	/// </summary>
	static object[] Column(string sql) => ProviderTests.Query(ProviderTests.Rss, sql).Select(r => r[0]).ToArray();

	class Tables : IDataMetadata
	{
		/// <summary>
		/// Only tables t and u exist, each with columns a, b and c, and only a gets true as the
		/// last argument. Any other table yields null.
		/// </summary>
		public ColumnInfo[] GetColumns(string catalog, string schema, string table) =>
			table == "t" || table == "u" ? new[] { "a", "b", "c" }.Select(n => new ColumnInfo(n, 16, 0, 0, 0, n == "a")).ToArray() : null;
	}

	static string Norm(string sql, params NormalizationOptions[] options)
	{
		var statement = new SqlParser(sql).GetStatement();
		var errors = new List<Exception>();
		// With no options the defaults run; otherwise only the listed options run. The statement
		// is changed in place and then printed.
		new SqlNormalizer(options.Length == 0 ? NormalizationOption.DEFAULT_NORMALIZATIONS : new NormalizationOption(options), new Tables(), errors).Normalize(statement);
		// Any error the normalizer reports fails the test, even when the printed text matches.
		Assert.Empty(errors);
		return statement.ToString();
	}

	static string[] Names(string sql)
	{
		using (var conn = new RSSConnection(ProviderTests.Rss))
		{
			conn.Open();
			using (var reader = new RSSCommand(sql, conn).ExecuteReader())
				return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
		}
	}

	[Fact]
	public void JoinsRightCommaAndOuterMadeInner()
	{
		// The extra ON condition only decides matching, so every b row is kept and a.guid is null
		// wherever it fails. Only n2 matches.
		var right = ProviderTests.Query(ProviderTests.Rss, "SELECT a.guid, b.guid FROM [Example News] a RIGHT JOIN [Example News] b ON a.guid = b.guid AND a.DcCreator = 'Bob' ORDER BY b.guid");
		Assert.Equal(new[] { null, "n2", null }, right.Select(r => r[0]));
		// RightJoin swaps the two tables into a LEFT JOIN with the same condition.
		Assert.Equal("SELECT [t].*, [u].* FROM [u] LEFT JOIN [t] ON [t].[a] = [u].[a]", Norm("SELECT * FROM t RIGHT JOIN u ON t.a = u.a", NormalizationOptions.RightJoin));
		Assert.Equal(new object[] { "n1", "n3" }, Column("SELECT a.guid FROM [Example News] a, [Example News] b WHERE a.guid = b.guid AND b.DcCreator = 'Ann' ORDER BY 1"));
		// The equality in WHERE turns the x-y comma into an INNER JOIN ON. z has no link and stays
		// comma-joined, and y.c = 1 stays in WHERE.
		Assert.Equal("SELECT [x].[b] FROM [t] AS [x] INNER JOIN [u] AS [y] ON [x].[a] = [y].[a], [t] AS [z] WHERE [y].[c] = 1", Norm("SELECT x.b FROM t x, u y, t z WHERE x.a = y.a AND y.c = 1"));
		// y.c = 1 rejects the null-extended rows, so the LEFT JOIN becomes INNER. The IS NULL test
		// below keeps it LEFT.
		Assert.Equal("SELECT [x].[b] FROM [t] AS [x] INNER JOIN [u] AS [y] ON [x].[a] = [y].[a] WHERE [y].[c] = 1", Norm("SELECT x.b FROM t x LEFT JOIN u y ON x.a = y.a WHERE y.c = 1"));
		Assert.Contains("LEFT JOIN", Norm("SELECT x.b FROM t x LEFT JOIN u y ON x.a = y.a WHERE y.c IS NULL"));
	}

	[Fact]
	public void CriteriaWithNotConstantsAndSubQueries()
	{
		Assert.Equal(new object[] { "n2" }, Column("SELECT guid FROM [Example News] WHERE NOT (DcCreator = 'Ann' OR guid = 'n3')"));
		// NOT is pushed inward, 3 < a is turned to a > 3, 1 = 1 is dropped and every column is
		// qualified.
		Assert.Equal("SELECT [t].[a] FROM [t] WHERE [t].[b] <> 'x' AND [t].[c] NOT IN (1, 2) AND [t].[a] > 3", Norm("SELECT a FROM t WHERE NOT (b = 'x' OR c IN (1, 2)) AND 3 < a AND 1 = 1"));
		Assert.Equal(new object[] { "n1", "n3" }, Column("SELECT guid FROM [Example News] WHERE (SELECT COUNT(*) FROM [Example News] m WHERE m.DcCreator = [Example News].DcCreator) > 1"));
		Assert.Equal(new object[] { "n3" }, Column("SELECT guid FROM [Example News] WHERE NOT EXISTS (SELECT * FROM [Example News] m WHERE m.PubDate > [Example News].PubDate)"));
		// The subquery moves to the right of =, MAX gets an alias, and the EXISTS select list
		// becomes 1 with its ORDER BY dropped.
		Assert.Equal("SELECT [t].[a] FROM [t] WHERE [t].[b] = (SELECT MAX([u].[b]) AS [MAX] FROM [u]) AND EXISTS (SELECT 1 FROM [u] WHERE [u].[a] = [t].[a])",
			Norm("SELECT a FROM t WHERE (SELECT MAX(b) FROM u) = b AND EXISTS (SELECT * FROM u WHERE u.a = t.a ORDER BY b)"));
		// The constant 1 + 2 is folded to 3.
		Assert.Equal("SELECT [t].[a] FROM [t] WHERE [t].[b] NOT IN (SELECT [u].[b] FROM [u]) AND [t].[c] = 3", Norm("SELECT a FROM t WHERE b NOT IN (SELECT b FROM u) AND c = 1 + 2"));
	}

	[Fact]
	public void AliasesInWhereGroupByHavingOrderByAndUnique()
	{
		// The alias k defined in the select list is usable in WHERE.
		Assert.Equal(new object[] { "n1-Ann" }, Column("SELECT guid + '-' + DcCreator AS k FROM [Example News] WHERE k LIKE 'n1%'"));
		var grouped = ProviderTests.Query(ProviderTests.Rss, "SELECT UPPER(DcCreator) AS who, COUNT(*) AS n FROM [Example News] GROUP BY who HAVING n > 0 ORDER BY n DESC");
		Assert.Equal(new[] { "ANN:2", "BOB:1" }, grouped.Select(r => r[0] + ":" + r[1]));
		// The alias guid shadows the column of the same name, so the order follows title. Reverse
		// turns the descending top three into ascending order.
		Assert.Equal(new object[] { "Markets rise", "Rain expected", "Team wins final" }, Column("SELECT title AS guid FROM [Example News] ORDER BY guid DESC LIMIT 3").Reverse());
		Assert.Equal(new object[] { "ANN", "BOB" }, Column("SELECT guid FROM [Example News] WHERE UPPER(DcCreator) IN (SELECT UPPER(DcCreator) AS c FROM [Example News] GROUP BY c) AND guid <> 'n3' ORDER BY 1").Select(g => g.ToString() == "n1" ? "ANN" : "BOB"));
		// Repeated output names get a numeric suffix: a and a1, guid and guid1, UPPER and UPPER1.
		Assert.Equal(new[] { "a", "a1", "guid", "guid1", "UPPER", "UPPER1" }, Names("SELECT guid AS a, title AS a, x.guid, y.guid, UPPER(x.title), UPPER(y.title) FROM [Example News] x, [Example News] y WHERE x.guid = y.guid"));
	}

	[Fact]
	public void GroupingConstantColumnsAndTableExpressions()
	{
		var byPosition = ProviderTests.Query(ProviderTests.Rss, "SELECT DcCreator, COUNT(*) FROM [Example News] GROUP BY 1 ORDER BY 1");
		Assert.Equal(new[] { "Ann:2", "Bob:1" }, byPosition.Select(r => r[0] + ":" + r[1]));
		// GROUP BY () yields one row even with no matching rows, so COUNT gives 0.
		Assert.Equal(new object[] { 0 }, Column("SELECT COUNT(*) FROM [Example News] WHERE guid = 'x' GROUP BY ()"));
		Assert.Equal(new object[] { "k" }, Column("SELECT 'k' FROM [Example News] GROUP BY ()"));
		// The position 1 becomes b and the constant 'x' is dropped from GROUP BY.
		Assert.Equal("SELECT [t].[b] FROM [t] GROUP BY [t].[b]", Norm("SELECT b FROM t GROUP BY 1, 'x'"));
		Assert.Equal(new object[] { "n3", "n1" }, Column("SELECT x.g FROM (SELECT guid AS g FROM [Example News] WHERE DcCreator = 'Ann') AS x ORDER BY g DESC"));
		// The derived table is merged into the outer query. g resolves to b, both WHERE parts are
		// joined with AND, and x.g in ORDER BY becomes [b].
		Assert.Equal("SELECT [t].[b] AS [g], UPPER([t].[c]) AS [u] FROM [t] WHERE [t].[a] = 1 AND [t].[b] <> 'n' ORDER BY [b]",
			Norm("SELECT x.g, u FROM (SELECT b AS g, UPPER(c) AS u FROM t WHERE a = 1) x WHERE g <> 'n' ORDER BY x.g"));
	}

	[Fact]
	public void OptionsOutsideTheDefaults()
	{
		// Equalities on one column and IN merge into a single IN. Columns stay unqualified because
		// the default normalizations do not run.
		Assert.Equal("SELECT [a] FROM [t] WHERE [a] IN (1, 2, 3) AND [b] = 4", Norm("SELECT a FROM t WHERE (a = 1 OR a = 2 OR a IN (3)) AND b = 4", NormalizationOptions.ReplaceOrLogicalOperatorWithInClause));
		Assert.Equal("SELECT [b], [c] FROM [t] GROUP BY [b], [c]", Norm("SELECT DISTINCT b, c FROM t", NormalizationOptions.Distinct));
		// Per the table metadata above, a is the flagged column, so DISTINCT over a and b is
		// dropped instead of becoming GROUP BY.
		Assert.Equal("SELECT [a], [b] FROM [t]", Norm("SELECT DISTINCT a, b FROM t", NormalizationOptions.RemoveDistinctIfColumnUnique));
		// The asterisk expands to every column of t and u, and the explicit u.a still follows.
		Assert.Equal("SELECT [t].[a], [t].[b], [t].[c], [u].[a], [u].[b], [u].[c], [u].[a] FROM [t], [u]", Norm("SELECT *, u.a FROM t, u", NormalizationOptions.ExpandAsterisk));
		Assert.Equal("SELECT [x].[a] FROM [t] AS [x] WHERE EXISTS (SELECT [b] FROM [u] WHERE [c] = 1 AND [b] = [x].[a])", Norm("SELECT x.a FROM t x WHERE x.a IN (SELECT b FROM u WHERE c = 1)", NormalizationOptions.SemiAntiJoinEXISTS));
		// The anti-join becomes NOT IN, with IS NULL added for the outer column.
		Assert.Equal("SELECT [x].[a] FROM [t] AS [x] WHERE [x].[a] IS NULL OR [x].[a] NOT IN (SELECT [u].[b] FROM [u])", Norm("SELECT x.a FROM t x WHERE NOT EXISTS (SELECT 1 FROM u WHERE u.b = x.a)", NormalizationOptions.SemiAntiJoinIN));
		Assert.Equal("SELECT COUNT([value]) AS [n] FROM (SELECT DISTINCT [b] AS [value] FROM [t]) AS [T_distinct]", Norm("SELECT COUNT(DISTINCT b) AS n FROM t", NormalizationOptions.Count_Distinct));
		Assert.Equal("SELECT CONCAT([a], [b], [c]), LEN([a]) FROM [t]", Norm("SELECT CONCAT(a, CONCAT(b, c)), LENGTH(a) FROM t", NormalizationOptions.ConcatFlatten, NormalizationOptions.FunctionSubstitute));
		Assert.Equal("SELECT 1 AS [x]", Norm("SELECT 1 AS x FROM DUAL", NormalizationOptions.DummyTable));
	}

	[Fact]
	public void ANormalizerUsedTwiceRunsEachStepOncePerStatement()
	{
		// One normalizer is reused for two statements to show its steps neither repeat nor carry
		// over.
		var normalizer = new SqlNormalizer(new NormalizationOption(NormalizationOptions.Distinct), new Tables(), new List<Exception>());
		var trace = new StringWriter();
		TextWriter console = Console.Out;
		// Console output is captured through a synchronized writer. The finally block restores the
		// console and turns tracing off even if Normalize throws.
		Console.SetOut(TextWriter.Synchronized(trace));
		NormalizationTrace.Enabled = true;
		try
		{
			normalizer.Normalize(new SqlParser("SELECT DISTINCT b FROM t").GetStatement());
			normalizer.Normalize(new SqlParser("SELECT DISTINCT c FROM t").GetStatement());
		}
		finally
		{
			NormalizationTrace.Enabled = false;
			Console.SetOut(console);
		}
		// Two "After <Distinct>" lines means the Distinct step ran exactly once for each of the
		// two statements.
		Assert.Equal(2, Regex.Matches(trace.ToString(), "After <Distinct>").Count);
	}
}
