using System;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Lists the single feed table, named after the feed title unless a TableName property overrides
  /// it.
  /// </summary>
  class KiC : KiY, jV, SY
  {
   
    private String feedTitle;
    public string bm() {
      return "";
    }

    public void xh(pCS context)
    {
      if (!mg.yh (context))
	return;

      this.T(context);
      
      string catalog = this.l.GetCatalogName();
      string schema = this.l.GetSchemaName();

      // A configured TableName is returned as is, without fetching the feed.
      if (!YW.Lv (this.l.GetConnectionProperty ("TableName")))
      {
	C.yg ("tablename", this.l.GetConnectionProperty ("TableName"));
	C.Fl();

	return;
      }

      if (YW.Lv (this.w.Ua ("uri")))
	return;
      
      M();
      
      w.cD ("repeatElement", this.S + this.Y);
      w.cD("elementMapPath#", S + "title");
      w.cD("elementMapName#", "FeedTitle");
      // Only the first title is needed, so reading stops after one row.
      w.cD("limit", "1");
      w.cD("getallrepeatelementtags", "FALSE");

      C.St (new KiQ(), w, this);

      if (YW.Lv (this.feedTitle))
	this.feedTitle = "Feed";
      else
      {
	this.feedTitle = YW.Ly (this.feedTitle);
	
	// Titles over 127 characters fall back to "Feed".
	if (this.feedTitle.Length > 127)
	  this.feedTitle = "Feed";
      }

      C.yg("tablename", this.feedTitle);
      C.yg("BaseCatalogName", catalog);
      C.yg("BaseSchemaName", schema);
      C.yg("TableType", "TABLE");

      C.Fl();
    }

    public void bl(pWg row)
    {
      this.feedTitle = row.Ua ("FeedTitle");
    }
  }
}
