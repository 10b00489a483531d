/*
 * Rewrites SQL sent by the data tools before running it through the ADO.NET connection support.
 * Each statement is parsed and rebuilt with an SQL builder configured from the provider's
 * sys_sqlinfo table, using either a dialect or identifier quote characters. The rebuilt statements
 * are joined with semicolons. A parse failure, any exception or an empty result sends the original
 * text instead. The sqlinfo dictionary is loaded once and kept in a static field shared by all
 * instances.
 */
using EvdeFen.Sql;
using Microsoft.VisualStudio.Data.Framework.AdoDotNet;
using Microsoft.VisualStudio.Data.Services.SupportEntities;
using System.Collections.Generic;
using System;

namespace System.Data.CData.RSS {

  public class RSSConnectionSupport : AdoDotNetConnectionSupport {

    /// <summary>
    /// Static, so the first connection that loads it supplies the values for every instance in the
    /// process.
    /// </summary>
    private static IDictionary<string, string> SQL_INFO = null;

    protected override IVsDataReader ExecuteCore(string command, DataCommandType commandType, IVsDataParameter[] parameters, int commandTimeout) {
      string returnCommand = "";
      try {
        SqlParser[] parsers = SqlParser.ParseAll(command);
        if (parsers != null) {
          SQL_INFO = Initialize_SQLINFO();
          for (int i = 0; i < parsers.Length; i++) {
            if (parsers[i].failedParseException != null) {
              // If any one statement fails to parse, the whole rewrite is discarded and the empty
              // result makes the original command run.
              returnCommand = "";
              break;
            }
            string dialect = SQL_INFO.ContainsKey("DIALECT") ? SQL_INFO["DIALECT"] : null;

            SqlBuilder builder = null;
            // A dialect, when present, takes precedence; the quote characters are used only
            // without one.
            if (!string.IsNullOrEmpty(dialect)) {
              builder = SqlBuilder.CreateBuilder(dialect);
            } else {
              builder = SqlBuilder.CreateBuilder();
              string quoteOpenChar = SQL_INFO.ContainsKey("IDENTIFIER_QUOTE_OPEN_CHAR") ? SQL_INFO["IDENTIFIER_QUOTE_OPEN_CHAR"] : null;
              string quoteCloseChar = SQL_INFO.ContainsKey("IDENTIFIER_QUOTE_CLOSE_CHAR") ? SQL_INFO["IDENTIFIER_QUOTE_CLOSE_CHAR"] : null;
              // Example: the open and close characters "[" and "]" give the pattern "[{0}]"; a
              // missing key concatenates as empty.
              builder.GetBuildOptions().SetIdentifierQuotePattern(quoteOpenChar + "{0}" + quoteCloseChar);
            }

            builder.SetStatement(parsers[i].GetStatement());

            // Example: two statements A and B produce "A;B".
            if (i != 0) {
              returnCommand += ";";
            }

            returnCommand += builder.Build();
          }
        }
      } catch {
        // Any exception during parsing, building or loading sqlinfo falls back to the unmodified
        // command.
        returnCommand = command;
      }

      if (string.IsNullOrEmpty(returnCommand)) {
        returnCommand = command;
      }
      return base.ExecuteCore(returnCommand, commandType, parameters, commandTimeout);
    }

    /// <summary>
    /// Returns the cached dictionary if one exists. Otherwise it reads name/value rows and skips
    /// rows where either value is DBNull. A duplicate name makes Dictionary.Add throw, which
    /// ExecuteCore catches, and the original command is then used.
    /// </summary>
    private IDictionary<string, string> Initialize_SQLINFO() {
      if (SQL_INFO != null) {
        return SQL_INFO;
      }

      IDictionary<string, string> sqlinfo = new Dictionary<string, string>();
      using RSSCommand command = new RSSCommand("SELECT NAME, VALUE FROM sys_sqlinfo", (RSSConnection)(object)Connection);
      using RSSDataReader reader = command.ExecuteReader();
      while (reader.Read()) {
        object name = reader.GetValue("NAME");
        object value = reader.GetValue("VALUE");
        if (name is DBNull || value is DBNull) {
          continue;
        }
        sqlinfo.Add((string)name, (string)value);
      }

      return sqlinfo;
    }
  }
}
