/*
 * Holds the static registries that operations are looked up in, and builds the data-access chain.
 * The static constructor fills Operations with the feed ops under their MELMETRO.RSSADOOPS. keys,
 * and DomOperations with DOM ops under bare upper-case names. FeedDataAccess.OpType checks
 * DomOperations first, then Operations by the key OpKey makes, so "rssadoGetFeed" reaches
 * GetFeedOperation.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class FeedEngine
  {
  public static string[] DateFormats = new string[]{"EEE, dd MMM yyyy HH:mm:ss Z"};
  public static string[] Q = null;

  /// <summary>
  /// Keys must carry the full prefix in upper case: OpKey upper-cases every name before the lookup,
  /// so a mixed-case key here would never match.
  /// </summary>
  public static HashMap<string, Type> Operations = new HashMap<string, Type>();

  public static HashMap<string, Type> DomOperations = null;

  public static EvdeFen.Sql.DbOptionBuilder Options = new EvdeFen.Sql.DbOptionBuilder();

  static FeedEngine ()
  {
    Options.Config(EvdeFen.Sql.DbOptions.NormalizationOptions, EvdeFen.Sql.NormalizationOption.DEFAULT_NORMALIZATIONS);
    Options.Config(EvdeFen.Sql.DbOptions.ColumnOrder, new string[]{"CreateSchema.RSB"});
    Options.Config(EvdeFen.Sql.DbOptions.CaseSensitivity, new string[]{"URI"});

    Operations.Put("MELMETRO.RSSADOOPS.GETFEED", typeof(GetFeedOperation));
    Operations.Put("MELMETRO.RSSADOOPS.TESTCONNECTION", typeof(TestConnectionOperation));
    Operations.Put("MELMETRO.RSSADOOPS.LISTCOLUMNS", typeof(ListColumnsOperation));
    Operations.Put("MELMETRO.RSSADOOPS.LISTTABLES", typeof(ListTablesOperation));
    Operations.Put("MELMETRO.RSSADOOPS.CREATESCHEMA", typeof(CreateSchemaOperation));

    DomOperations = new HashMap<string, Type>();
    DomOperations.Put("DOMGET", typeof(DomGetOperation));
    DomOperations.Put("DOMSEARCH", typeof(DomSearchOperation));
    DomOperations.Put("CLOSE", typeof(DomCloseOperation));
  }

  /// <summary>
  /// Builds the layered data access chain; EnhancedQuery inserts the query layer QueryDataAccess between SystemTablesDataAccess
  /// and NormalizingDataAccess.
  /// </summary>
  public static IDataAccess CreateDataAccess (IDataConnection connection, DataAccessOptions options)
  {
    // FeedDataAccess gets a null inner in both branches, so it ends the chain; every layer gets
    // the same connection, which FeedDataAccess casts to FeedConnection.
    if (options == EvdeFen.Sql.DataAccessOptions.EnhancedQuery)
    {
      var baseAccess = new FeedDataAccess (connection, null);
      var innerAccess = new SystemTablesDataAccess (connection, baseAccess);
      var queryAccess = new QueryDataAccess (connection, innerAccess);
      return new NormalizingDataAccess (connection, queryAccess);
    }

    var plainBase = new FeedDataAccess (connection, null);
    var plainInner = new SystemTablesDataAccess (connection, plainBase);
    return new NormalizingDataAccess (connection, plainInner);
  }
  }
}
