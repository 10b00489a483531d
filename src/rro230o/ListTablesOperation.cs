using System;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Lists the single feed table, named after the feed title unless a TableName property overrides
  /// it.
  /// </summary>
  class ListTablesOperation : FeedOperation, IOperation, IRowReceiver
  {
   
    private String feedTitle;
    public string bm() {
      return "";
    }

    public void Run(OperationContext context)
    {
      if (!EngineMetadata.AppliesToConnection (context))
	return;

      this.Initialize(context);
      
      string catalog = this.Connection.GetCatalogName();
      string schema = this.Connection.GetSchemaName();

      // A configured TableName is returned as is, without fetching the feed.
      if (!EngineUtil.IsEmpty (this.Connection.GetConnectionProperty ("TableName")))
      {
	Context.SetOutput ("tablename", this.Connection.GetConnectionProperty ("TableName"));
	Context.EmitRow();

	return;
      }

      if (EngineUtil.IsEmpty (this.Input.Get ("uri")))
	return;
      
      SetFeedPaths();
      
      Input.Set ("repeatElement", this.FeedPath + this.ItemElement);
      Input.Set("elementMapPath#", FeedPath + "title");
      Input.Set("elementMapName#", "FeedTitle");
      // Only the first title is needed, so reading stops after one row.
      Input.Set("limit", "1");
      Input.Set("getallrepeatelementtags", "FALSE");

      Context.RunOperation (new XmlRowsOperation(), Input, this);

      if (EngineUtil.IsEmpty (this.feedTitle))
	this.feedTitle = "Feed";
      else
      {
	this.feedTitle = EngineUtil.TitleToTableName (this.feedTitle);
	
	// Titles over 127 characters fall back to "Feed".
	if (this.feedTitle.Length > 127)
	  this.feedTitle = "Feed";
      }

      Context.SetOutput("tablename", this.feedTitle);
      Context.SetOutput("BaseCatalogName", catalog);
      Context.SetOutput("BaseSchemaName", schema);
      Context.SetOutput("TableType", "TABLE");

      Context.EmitRow();
    }

    public void OnRow(AttributeItem row)
    {
      this.feedTitle = row.Get ("FeedTitle");
    }
  }
}
