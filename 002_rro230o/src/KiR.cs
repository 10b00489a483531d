using System;
using System.IO;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Generates a schema definition file for the feed table by listing its columns through KiE and
  /// writing one padded attr line per column.
  /// </summary>
  class KiR : KiY, jV, SY
  {
      private string tableName;
    public void xh(pCS context) {
      T(context);

      this.l.B(oE.bhc, "CreateSchema");
      pCK stream = null;

      // Defaults to writing a file, in which case a Location is required up front; otherwise the
      // schema text is returned as filedata.
      bool writeToFile = YW.sh(context.OD("WriteToFile"), true);

      string location = this.l.jM();

      string fileName, path, schema;

      if (writeToFile)
      {
	if (YW.Lv(location))
	  throw oQ.p("RSS", YW.nC("The connection property '{0}' must be specified.", "Location"));

	this.l.B(oE.S, "CreateSchema");
      }

      this.tableName = w.Ua("TableName");
      // Without an explicit FileName the file is named after the table, e.g. table "News" gives
      // "News.rsd".
      fileName = YW.su(w.Ua("FileName"), YW.Lk(this.tableName) + ".rsd");
      path = YW.B(location, fileName);

      if (writeToFile)
      {
	stream = (pCK) ZK.C(C, path, 2, false);
      }
      else
      {
	stream = (pCK) C.Uw("stream:FileStream");
      }

      w.cD("table", this.tableName);

      // Runs the column listing with this object as receiver, so bl fills columns and widths
      // before BuildSchema reads them.
      context.St(new KiE(), w, this);

      // An empty column set means the URL did not yield a readable feed, so nothing is written.
      if (columns.X() == 0)
      {
	throw new Vf ("RSSCreateSchema", "No columns were able to be identified when generating the schema.  Please ensure the URL maps to a valid RSS Feed and the Format is correct.");
      }

      schema = BuildSchema();

      context.yg("result", "Success");

      // No stream means the caller gets the schema inline rather than on disk.
      if (stream == null)
      {
	context.yg("filedata", YW.Wu(schema));
      }
      else
      {
	ZK.p(stream, schema, "utf-8");
      }

      context.yz("Schema: " + this.tableName + ".rsd", "The schema " + fileName + " was created.");
    }

    public string bm() {
      return "";
    }

    /// <summary>
    /// Pads each attribute to the widest value seen in bl so attr lines line up as columns.
    /// </summary>
    private String BuildSchema()
    {
      paU builder = new paU();

      builder.Fi ("<api:script xmlns:api=\"http://apiscript.com/ns?v1\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">\n\n");
      builder.Fi ("  <!-- See Column Definitions to specify column behavior and use XPaths to extract column values from XML. -->\n");
      builder.Fi ("  <api:info title=\"").Fi (this.EncodeAttribute (this.tableName)).Fi ("\" desc=\"Generated schema file.\" xmlns:other=\"http://apiscript.com/ns?v1\">\n");

      builder.Fi ("    <!-- You can modify the name, type, and column size here.  The name must match the values in the api:script block below -->\n");

      int index;
      for (index = 0; index < columns.X(); index++)
      {
	SchemaColumn column = columns.v (index);

	builder.Fi ("    <attr ").Fi (this.FormatAttribute ("name", column.Name, widths.Name));
	builder.Fi (" ").Fi (this.FormatAttribute ("xs:type", column.TypeName, widths.TypeName));
	builder.Fi (" ").Fi (this.FormatAttribute ("key", column.IsKey, 5));
	builder.Fi (" ").Fi (column.SizeAttributes);

	int padding;
	// Pads the raw size attributes to the widest one, e.g. widths 20 and length 14 adds 6 spaces.
	for (padding = widths.SizeAttributes - column.SizeAttributes.Length; padding > 0; padding--)
	  builder.Fi (" ");

	builder.Fi (" readonly=\"true\" ");
	builder.Fi (" ").Fi (this.FormatAttribute ("other:valueFormat", column.ValueFormat, widths.ValueFormat));
	builder.Fi (" ").Fi (this.FormatAttribute ("other:xPath", column.XPath, widths.XPath));
	builder.Fi (" />\n");
      }
      builder.Fi ("  </api:info>\n\n");

      builder.Fi ("  <api:set attr=\"uri\" value=\"").Fi (this.EncodeValue (w.Ua ("uri"))).Fi ("\" />\n\n");
      builder.Fi ("  <api:set attr=\"format\" value=\"").Fi (this.EncodeValue (w.Ua ("format"))).Fi ("\" />\n\n");

      builder.Fi ("  <!-- The GET method corresponds to SELECT. -->\n");
      builder.Fi ("  <api:script method=\"GET\">\n");
      builder.Fi ("    <api:call op=\"rssadoGetFeed\">\n");
      builder.Fi ("      <api:push/>\n");
      builder.Fi ("    </api:call>\n");
      builder.Fi ("  </api:script>\n");

      builder.Fi ("</api:script>");

      return builder.ToString();
    }

    /// <summary>
    /// Escaped once, as the schema reader unescapes attribute values once.
    /// </summary>
    private string EncodeAttribute (string value)
    {
      if (YW.Lv (value))
	return value;
      return YW.Ln (value);
    }

    private string EncodeValue (string value)
    {
      if (YW.Lv (value))
	return value;

      value = YW.Ln (value);
      // Backslash is escaped first so the backslashes added for brackets are not doubled again.
      value = value.Replace ("\\", "\\\\").Replace("[", "\\[").Replace("]", "\\]");
      return value;
    }


    /// <summary>
    /// Returns name="value" padded to width; an empty value yields only blanks so later attributes
    /// still align.
    /// </summary>
    private string FormatAttribute (string name, string value, int width)
    {
      paU builder = new paU();
      int length = 0;

      if (!YW.Lv (name) && !YW.Lv (value))
      {
	length = value.Length;
	builder.Fi (name).Fi ("=\"").Fi (this.EncodeAttribute (value)).Fi ("\"");
      }
      else if (width > 0)
      {
	// Adds room for the name, the equals sign and two quotes, e.g. "key" with width 5 pads to 11.
	width += name.Length + 3;
      }
      
      int position;
      
      for (position = length; position < width; position++)
	builder.Fi (" ");

      string result = builder.ToString();
      return result;
    }

    pmE<SchemaColumn> columns = new pmE<SchemaColumn>();

    /// <summary>
    /// Called once per listed column; records the column and widens the running maxima used for
    /// padding.
    /// </summary>
    public void bl(pWg row)
    {
      SchemaColumn column = new SchemaColumn();
      column.Name = row.Ua("ColumnName");
      column.TypeName = row.Ua("DataTypeName");
      column.IsKey = YW.sh(row.Ua("IsKey"), false) ? "true" : "false";
      column.XPath = row.Ua("other:xPath");
      column.ValueFormat = row.Ua("other:valueFormat");

      int type = TVU.yS(column.TypeName);

      int[] sizes = TVU.E(this.l, type, null, null, null, column.IsKey.Equals("true"));
      
      column.SizeAttributes = mg.f(type, sizes[0], sizes[1], sizes[2]);

      if (column.Name != null && column.Name.Length > widths.Name)
      {
	widths.Name = column.Name.Length;
      }

      if (column.TypeName != null && column.TypeName.Length > widths.TypeName)
      {
	widths.TypeName = column.TypeName.Length;
      }

      if (column.XPath != null && column.XPath.Length > widths.XPath)
      {
	widths.XPath = column.XPath.Length;
      }

      if (column.ValueFormat != null && column.ValueFormat.Length > widths.ValueFormat)
      {
	widths.ValueFormat = column.ValueFormat.Length;
      }

      if (column.SizeAttributes != null && column.SizeAttributes.Length > widths.SizeAttributes)
      {
	widths.SizeAttributes = column.SizeAttributes.Length;
      }

      columns.Add(column);
    }

    ColumnWidths widths = new ColumnWidths();
  }

  sealed class SchemaColumn
  {
    internal string Name = "";
    internal string TypeName = "";
    internal string XPath = "";
    internal string IsKey = "";
    internal string ValueFormat = "";
    internal string SizeAttributes = "";
  }
  sealed class ColumnWidths
  {
    internal int Name = 0;
    internal int TypeName = 0;
    internal int XPath = 0;
    internal int ValueFormat = 0;
    internal int SizeAttributes = 0;
  }
}
