using System;
using System.Data.SqlTypes;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Lists the feed's columns by scanning element tags, placing the key column first, then item
  /// columns, then feed-level columns.
  /// </summary>
  class KiE : KiY, jV, SY
  {

    internal string catalogName;
    internal string schemaName;
    public string bm() {
      return "";
    }

    public void xh(pCS context) {
      base.T(context);

      this.catalogName = this.l.GetCatalogName();
      schemaName = this.l.GetSchemaName();

      M();

      w.cD("repeatelement", this.S);
      w.cD("subrepeatelement", this.S + this.Y);
      w.cD("getallrepeatelementtags", "TRUE");
      w.cD("indexparentnodes", "FALSE");
      // Bounds how deep the tag scan goes into each row.
      w.cD("rowscandepth", "50");
      

      C.St(new KjU(), w, this);

      Tbo<pWg> itemColumns = new Tbo<pWg>();
      Tbo<pWg> feedColumns = new Tbo<pWg>();

      bool keyFound = false;

      // Names with the item prefix and its separator are item columns; only the first matching the
      // key name becomes the key.
      foreach (pWg row in this.rows)
      {
	string name = row.Ua("ColumnName");

	if (name.StartsWith(this.Y + "_"))
	{
	  if (!keyFound && YW.sy(name, this.Y + "_" + base.W))
	  {
	    AddColumn(row, base.W, true);
	    keyFound = true;
	  }
	  else
	  {
	    itemColumns.Add(row);
	  }
	}
	else
	{
	  feedColumns.Add(row);
	}
      }
      AddItemColumns(itemColumns);
      AddFeedColumns(feedColumns);
 
    }

    private void AddItemColumns (Tbo<pWg> list)
    {
      pmj<pWg> items = list.L();
      try
      {
	while (items.MoveNext())
	{
	  pWg row = items.Current;
	  string name = row.Ua("ColumnName");
	  // Strips the item prefix and its separator, e.g. prefix "item" turns "item_pub_date" into
	  // "pub_date".
	  name = name.Substring(this.Y.Length + 1);

	  this.AddColumn(row, ToColumnName(name), false);
	}
      }
      finally
      {
	if (items != null)
	  ((IDisposable)items).Dispose();
      }
    }

    private void AddFeedColumns(Tbo<pWg> list)
    {
      pmj<pWg> items = list.L();
      try
      {
	while (items.MoveNext())
	{
	  pWg row = items.Current;
	  string name = row.Ua("ColumnName");
	  // Feed-level columns get a "Feed" prefix so they cannot clash with item column names.
	  this.AddColumn(row, "Feed" + ToColumnName(name), false);
	}
      }
      finally
      {
	if (items != null)
	  ((IDisposable)items).Dispose();
      }
    }

    private void AddColumn(pWg row, String name, bool isKey)
    {
      // Starts a fresh output row before setting fields; Fl emits it.
      C.Uz().Ut("*");
      C.yg("ColumnName", name);
      C.yg("TableName", row.Ua("TableName"));

      if (isKey)
	C.yg("IsKey", "true");

      C.yg("DataTypeName", row.Ua("DataTypeName"));
      C.yg("ColumnSize", row.Ua("ColumnSize"));
      C.yg("NumericPrecision", row.Ua("NumericPrecision"));
      C.yg("Required", "false");
      C.yg("IsReadOnly", "true");
      C.yg("Description", row.Ua("Description"));
      C.yg("other:xPath", row.Ua("other:xPath"));
      C.yg("other:valueFormat", row.Ua("other:valueFormat"));
      C.yg("BaseCatalogName", this.catalogName);
      C.yg("BaseSchemaName", this.schemaName);
      C.Fl();
    }

    /// <summary>
    /// Joins underscore-separated parts after converting each with YW.Lr, e.g. "pub_date" becomes
    /// one name.
    /// </summary>
    private string ToColumnName (string name)
    {
      String[] parts = YW.Bm(name, true, "_");
      string result = "";

      for (int index = 0; index < parts.Length; index++)
	result += YW.Lr(parts[index]);

      return result;
    }

    internal pmE<pWg> rows = new pmE<pWg>();

    public void bl(pWg row)
    {
      this.rows.Add (row);
    }
  }
}
