// The provider's start: opens a connection from the connection string given first on the command line,
// runs each SQL statement given after it and prints the rows, tab-separated, under a header line.
using System;
using System.Data.CData.RSS;
using System.Globalization;
using System.Linq;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Example.exe \"<connection string>\" \"<SQL>\" [\"<SQL>\" ...]");
			return 2;
		}
		try
		{
			using (var connection = new RSSConnection(args[0]))
			{
				connection.Open();
				foreach (string sql in args.Skip(1))
				{
					using (var reader = new RSSCommand(sql, connection).ExecuteReader())
					{
						do
						{
							Console.WriteLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
							while (reader.Read())
								Console.WriteLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
						} while (reader.NextResult());
					}
				}
			}
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine("error: " + e.Message);
			return 1;
		}
	}
}
