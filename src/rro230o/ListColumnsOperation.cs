using System;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Lists the feed's columns by scanning element tags, placing the key column first, then item
  /// columns, then feed-level columns.
  /// </summary>
  class ListColumnsOperation : FeedOperation, IOperation, IRowReceiver
  {

    internal string catalogName;
    internal string schemaName;
    public string bm() {
      return "";
    }

    public void Run(OperationContext context) {
      base.Initialize(context);

      this.catalogName = this.Connection.GetCatalogName();
      schemaName = this.Connection.GetSchemaName();

      SetFeedPaths();

      Input.Set("repeatelement", this.FeedPath);
      Input.Set("subrepeatelement", this.FeedPath + this.ItemElement);
      Input.Set("getallrepeatelementtags", "TRUE");
      Input.Set("indexparentnodes", "FALSE");
      // Bounds how deep the tag scan goes into each row.
      Input.Set("rowscandepth", "50");
      

      Context.RunOperation(new ScanTagsOperation(), Input, this);

      IterableList<AttributeItem> itemColumns = new IterableList<AttributeItem>();
      IterableList<AttributeItem> feedColumns = new IterableList<AttributeItem>();

      bool keyFound = false;

      // Names with the item prefix and its separator are item columns; only the first matching the
      // key name becomes the key.
      foreach (AttributeItem row in this.rows)
      {
	string name = row.Get("ColumnName");

	if (name.StartsWith(this.ItemElement + "_"))
	{
	  if (!keyFound && EngineUtil.EqualsIgnoreCase(name, this.ItemElement + "_" + base.KeyElement))
	  {
	    AddColumn(row, base.KeyElement, true);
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

    private void AddItemColumns (IterableList<AttributeItem> list)
    {
      ListIterator<AttributeItem> items = list.GetIterator();
      try
      {
	while (items.MoveNext())
	{
	  AttributeItem row = items.Current;
	  string name = row.Get("ColumnName");
	  // Strips the item prefix and its separator, e.g. prefix "item" turns "item_pub_date" into
	  // "pub_date".
	  name = name.Substring(this.ItemElement.Length + 1);

	  this.AddColumn(row, ToColumnName(name), false);
	}
      }
      finally
      {
	if (items != null)
	  ((IDisposable)items).Dispose();
      }
    }

    private void AddFeedColumns(IterableList<AttributeItem> list)
    {
      ListIterator<AttributeItem> items = list.GetIterator();
      try
      {
	while (items.MoveNext())
	{
	  AttributeItem row = items.Current;
	  string name = row.Get("ColumnName");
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

    private void AddColumn(AttributeItem row, String name, bool isKey)
    {
      // Starts a fresh output row before setting fields; EmitRow emits it.
      Context.GetOutput().Remove("*");
      Context.SetOutput("ColumnName", name);
      Context.SetOutput("TableName", row.Get("TableName"));

      if (isKey)
	Context.SetOutput("IsKey", "true");

      Context.SetOutput("DataTypeName", row.Get("DataTypeName"));
      Context.SetOutput("ColumnSize", row.Get("ColumnSize"));
      Context.SetOutput("NumericPrecision", row.Get("NumericPrecision"));
      Context.SetOutput("Required", "false");
      Context.SetOutput("IsReadOnly", "true");
      Context.SetOutput("Description", row.Get("Description"));
      Context.SetOutput("other:xPath", row.Get("other:xPath"));
      Context.SetOutput("other:valueFormat", row.Get("other:valueFormat"));
      Context.SetOutput("BaseCatalogName", this.catalogName);
      Context.SetOutput("BaseSchemaName", this.schemaName);
      Context.EmitRow();
    }

    /// <summary>
    /// Joins underscore-separated parts after converting each with EngineUtil.Capitalize, e.g. "pub_date" becomes
    /// one name.
    /// </summary>
    private string ToColumnName (string name)
    {
      String[] parts = EngineUtil.Split(name, true, "_");
      string result = "";

      for (int index = 0; index < parts.Length; index++)
	result += EngineUtil.Capitalize(parts[index]);

      return result;
    }

    internal IndexedList<AttributeItem> rows = new IndexedList<AttributeItem>();

    public void OnRow(AttributeItem row)
    {
      this.rows.Add (row);
    }
  }
}
