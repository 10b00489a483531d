using System;

using EvdeFen.Sql;

namespace rro230o
{
  class KiD
  {
  public static string[] s = new string[]{"EEE, dd MMM yyyy HH:mm:ss Z"};
  public static string[] Q = null;

  public static pKf<string, Type> C = new pKf<string, Type>();

  public static pKf<string, Type> dfs = null;

  public static EvdeFen.Sql.DbOptionBuilder H = new EvdeFen.Sql.DbOptionBuilder();

  /// <summary>
  /// Registers the operation names and the classes that serve them.
  /// </summary>
  static KiD ()
  {
    H.Config(EvdeFen.Sql.DbOptions.NormalizationOptions, EvdeFen.Sql.NormalizationOption.DEFAULT_NORMALIZATIONS);
    H.Config(EvdeFen.Sql.DbOptions.ColumnOrder, new string[]{"CreateSchema.RSB"});
    H.Config(EvdeFen.Sql.DbOptions.CaseSensitivity, new string[]{"URI"});

    C.bS("MELMETRO.RSSADOOPS.GETFEED", typeof(KiH));
    C.bS("MELMETRO.RSSADOOPS.TESTCONNECTION", typeof(Kif));
    C.bS("MELMETRO.RSSADOOPS.LISTCOLUMNS", typeof(KiE));
    C.bS("MELMETRO.RSSADOOPS.LISTTABLES", typeof(KiC));
    C.bS("MELMETRO.RSSADOOPS.CREATESCHEMA", typeof(KiR));

    dfs = new pKf<string, Type>();
    dfs.bS("DOMGET", typeof(Kij));
    dfs.bS("DOMSEARCH", typeof(Kio));
    dfs.bS("CLOSE", typeof(KiW));
  }

  /// <summary>
  /// Builds the layered data access chain; EnhancedQuery inserts the query layer pVa between Tbp
  /// and TlD.
  /// </summary>
  public static IDataAccess A (IDataConnection connection, DataAccessOptions options)
  {
    if (options == EvdeFen.Sql.DataAccessOptions.EnhancedQuery)
    {
      var baseAccess = new TbV (connection, null);
      var innerAccess = new Tbp (connection, baseAccess);
      var queryAccess = new pVa (connection, innerAccess);
      var access = new TlD (connection, queryAccess);

      return access;
    }

    var plainBase = new TbV (connection, null);
    var plainInner = new Tbp (connection, plainBase);
    var plainAccess = new TlD (connection, plainInner);

    return plainAccess;
  }
  }
}
