using System;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Reads feed items into rows, mapping each column's xPath relative to the item element.
  /// </summary>
  class KiH : KiY, jV, SY
  {
    private jj columns;

    public void xh(pCS context) {
      this.T(context);
      M();

      w.cD("usevectoritems", "TRUE");
      w.cD("getallrepeatelementtags", "FALSE");
      // Items repeat at the feed path plus the item element name.
      w.cD("repeatelement", this.S + this.Y);

      SqlStatement statement = N.GetStatement();
      SqlTable table = statement.GetTable();

      ColumnInfo[] info = mg.s(this.l, table.GetCatalog(), table.GetSchema(), table.GetName());
      this.columns = new jj(info);

      int count = this.columns.W();

      w.cD("query:table", table.GetName());

      int index;
      for (index = 0; index < count; index++)
      {
	String name = this.columns.B(index);

	String xpath = this.columns.lD(index, "other:xPath");

	if (!YW.Lv(xpath))
	{
	    // Attribute paths are joined onto the feed path minus its last character, so "@x" attaches
	    // to the element rather than after a slash.
	    if (xpath[0] == '@')
	      xpath = pap.d(this.S, 0, this.S.Length - 1) + xpath;
	    else if (xpath[0] != '/')
	      xpath = this.S + xpath;
	}
	else
	{
	  // Every column must carry an xPath; a schema without one fails the whole query.
	  throw new Vf("RSSGetFeed", "Invalid column. Must provide xPath in schema");
	}

	string format = YW.su(this.columns.lD(index, "other:valueformat"), "").ToLower();
      
	if (format.Equals("delimited"))
	{
	  w.cD("delimitedpath#", xpath);
	  w.cD("delimitedname#", name);
	}
	else
	{
	  w.cD("elementMapPath#", xpath);
	  w.cD("elementMapName#", name);
	}
      }

      // Only a positive LIMIT is passed on; zero or none reads every item.
      int limit = N.GetSelect().GetLimit();

      if (limit > 0)
      {
	w.cD("limit", "" + limit);
      }

      C.St(new KiQ(), w, this);
    }

    public void bl(pWg row)
    {
      C.Fl();
    }

    public string bm() {
      return "";
    }
  }
}
