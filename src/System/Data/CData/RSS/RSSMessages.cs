/*
 * Holds the named connection string entries returned by DesignUtil.GetConnections, along with the
 * user-facing text for designer verbs and messages.
 */
using System;

namespace System.Data.CData.RSS {
  public class ConnectionInfo {

    private string _connectionName;
    private string _connectionString;

    public ConnectionInfo(string cname, string cstring) {
      _connectionName = cname;
      _connectionString = cstring;
    }

    public string ConnectionName {
      get { return _connectionName; }
      set { _connectionName = value; }
    }

    public string ConnectionString {
      get { return _connectionString; }
      set { _connectionString = value; }
    }
  }

  public class DesignerMessages {
    public const string VERB_CONF_ADAPTER = "Configure Data Adapter...";
    public const string VERB_GENERATE = "Generate Data Set...";
    public const string VERB_PREVIEW = "Preview Data...";
    public const string VERB_CONNSTRING = "Connection String...";
    /// <summary>
    /// {0} is a composite-format placeholder for the failure message.
    /// </summary>
    public const string CONN_FAILED = "Test connection failed. Message: {0}";
    public const string CONN_SUCCEEDED = "Test connection succeeded.";
    public const string V4_NEEDED = "Design time support is not available for the .NET 2.0 version of the components. Use the .NET 4.0 assemblies to enable design time support.";
  }
}
