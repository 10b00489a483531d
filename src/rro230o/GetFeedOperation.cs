/*
 * Reads the items of an XML feed as table rows. Run prepares the Input settings in order: the feed
 * paths, the item element that repeats per row, and the table name. It then adds one path-and-name
 * mapping for each column of the queried table, taken from engine metadata, and sets the query's
 * limit. It hands all of this to an XmlRowsOperation, which calls OnRow back once for each item.
 * Run must finish setting Input before that operation starts.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class GetFeedOperation : FeedOperation, IOperation, IRowReceiver
  {
    private ColumnList columns;

    public void Run(OperationContext context) {
      this.Initialize(context);
      SetFeedPaths();

      Input.Set("usevectoritems", "TRUE");
      Input.Set("getallrepeatelementtags", "FALSE");
      Input.Set("repeatelement", this.FeedPath + this.ItemElement);

      SqlStatement statement = Query.GetStatement();
      SqlTable table = statement.GetTable();

      ColumnInfo[] info = EngineMetadata.GetColumns(this.Connection, table.GetCatalog(), table.GetSchema(), table.GetName());
      this.columns = new ColumnList(info);

      int count = this.columns.Count();

      Input.Set("query:table", table.GetName());

      int index;
      for (index = 0; index < count; index++)
      {
	String name = this.columns.GetName(index);

	String xpath = this.columns.GetAttribute(index, "other:xPath");

	if (!EngineUtil.IsEmpty(xpath))
	{
	    // Example: with FeedPath "/feed/" and xpath "@id", slicing off FeedPath's last character
	    // gives "/feed@id"; a relative "title" becomes "/feed/title", and an absolute "/x" is
	    // kept.
	    if (xpath[0] == '@')
	      xpath = StringHelper.Slice(this.FeedPath, 0, this.FeedPath.Length - 1) + xpath;
	    else if (xpath[0] != '/')
	      xpath = this.FeedPath + xpath;
	}
	else
	{
	  // A single column without other:xPath stops the whole run before any rows are read.
	  throw new OperationException("RSSGetFeed", "Invalid column. Must provide xPath in schema");
	}

	string format = EngineUtil.ValueOrDefault(this.columns.GetAttribute(index, "other:valueformat"), "").ToLower();
      
	if (format.Equals("delimited"))
	{
	  Input.Set("delimitedpath#", xpath);
	  Input.Set("delimitedname#", name);
	}
	else
	{
	  Input.Set("elementMapPath#", xpath);
	  Input.Set("elementMapName#", name);
	}
      }

      int limit = Query.GetSelect().GetLimit();

      // A limit of 0 or less sends no limit setting at all.
      if (limit > 0)
      {
	Input.Set("limit", "" + limit);
      }

      Context.RunOperation(new XmlRowsOperation(), Input, this);
    }

    public void OnRow(AttributeItem row)
    {
      Context.EmitRow();
    }

    public string bm() {
      return "";
    }
  }
}
