/*
 * Produces a schema script for a feed table and sends it to one of three places: a file under the
 * connection Location, an OutputFile taken from a context variable, or, when that variable is
 * unset, base64 filedata output. Run resolves the table and file name, then runs
 * ListColumnsOperation with this object as row receiver. Each OnRow call appends a SchemaColumn
 * and raises the running maxima in ColumnWidths. BuildSchema reads both afterwards, so every row
 * must arrive before the script is built.
 */
using System;
using System.IO;

using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Generates a schema definition file for the feed table by listing its columns through ListColumnsOperation and
  /// writing one padded attr line per column.
  /// </summary>
  class CreateSchemaOperation : FeedOperation, IOperation, IRowReceiver
  {
      /// <summary>
      /// Set in Run and read by BuildSchema for the info title and by the closing log entry.
      /// </summary>
      private string tableName;
    public void Run(OperationContext context) {
      Initialize(context);

      // The first permission check always runs; the second runs only when a file will be written.
      this.Connection.CheckPermission(OperationPermission.bhc, "CreateSchema");
      OutputFile stream = null;

      bool writeToFile = EngineUtil.ParseBool(context.GetInput("WriteToFile"), true);

      string location = this.Connection.GetLocation();

      string fileName, path, schema;

      if (writeToFile)
      {
	// Location is required only when writing a file.
	if (EngineUtil.IsEmpty(location))
	  throw EngineErrors.Create("RSS", EngineUtil.Format("The connection property '{0}' must be specified.", "Location"));

	this.Connection.CheckPermission(OperationPermission.S, "CreateSchema");
      }

      this.tableName = Input.Get("TableName");
      // Without a FileName input the name is ToFileName of the table plus .rsd, so table Orders
      // yields ToFileName("Orders") + ".rsd".
      fileName = EngineUtil.ValueOrDefault(Input.Get("FileName"), EngineUtil.ToFileName(this.tableName) + ".rsd");
      path = EngineUtil.CombinePath(location, fileName);

      if (writeToFile)
      {
	stream = (OutputFile) OutputFiles.Open(Context, path, 2, false);
      }
      else
      {
	// Outside file mode the stream comes from the context; if that variable is unset, stream stays
	// null and the schema is returned as base64 filedata instead.
	stream = (OutputFile) Context.GetVariable("stream:FileStream");
      }

      Input.Set("table", this.tableName);

      // Runs the column listing with this object as receiver, so OnRow fills columns and widths
      // before BuildSchema reads them.
      context.RunOperation(new ListColumnsOperation(), Input, this);

      // A listing that produced no rows aborts here, before any schema text is written.
      if (columns.Size() == 0)
      {
	throw new OperationException ("RSSCreateSchema", "No columns were able to be identified when generating the schema.  Please ensure the URL maps to a valid RSS Feed and the Format is correct.");
      }

      schema = BuildSchema();

      context.SetOutput("result", "Success");

      if (stream == null)
      {
	context.SetOutput("filedata", EngineUtil.ToBase64(schema));
      }
      else
      {
	OutputFiles.Write(stream, schema, "utf-8");
      }

      context.Log("Schema: " + this.tableName + ".rsd", "The schema " + fileName + " was created.");
    }

    public string bm() {
      return "";
    }

    /// <summary>
    /// Pads each attribute to the widest value seen in OnRow so attr lines line up as columns.
    /// </summary>
    private String BuildSchema()
    {
      TextBuilder builder = new TextBuilder();

      builder.Append ("<api:script xmlns:api=\"http://apiscript.com/ns?v1\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">\n\n");
      builder.Append ("  <!-- See Column Definitions to specify column behavior and use XPaths to extract column values from XML. -->\n");
      builder.Append ("  <api:info title=\"").Append (this.EncodeAttribute (this.tableName)).Append ("\" desc=\"Generated schema file.\" xmlns:other=\"http://apiscript.com/ns?v1\">\n");

      builder.Append ("    <!-- You can modify the name, type, and column size here.  The name must match the values in the api:script block below -->\n");

      int index;
      for (index = 0; index < columns.Size(); index++)
      {
	SchemaColumn column = columns.Get (index);

	builder.Append ("    <attr ").Append (this.FormatAttribute ("name", column.Name, widths.Name));
	builder.Append (" ").Append (this.FormatAttribute ("xs:type", column.TypeName, widths.TypeName));
	// IsKey is always "true" or "false", so 5, the length of "false", keeps key attributes
	// aligned.
	builder.Append (" ").Append (this.FormatAttribute ("key", column.IsKey, 5));
	builder.Append (" ").Append (column.SizeAttributes);

	int padding;
	// SizeAttributes is prebuilt text rather than a name and value, so it is padded here by hand:
	// widest 20 and this one 12 gives 8 spaces.
	for (padding = widths.SizeAttributes - column.SizeAttributes.Length; padding > 0; padding--)
	  builder.Append (" ");

	builder.Append (" readonly=\"true\" ");
	builder.Append (" ").Append (this.FormatAttribute ("other:valueFormat", column.ValueFormat, widths.ValueFormat));
	builder.Append (" ").Append (this.FormatAttribute ("other:xPath", column.XPath, widths.XPath));
	builder.Append (" />\n");
      }
      builder.Append ("  </api:info>\n\n");

      builder.Append ("  <api:set attr=\"uri\" value=\"").Append (this.EncodeValue (Input.Get ("uri"))).Append ("\" />\n\n");
      builder.Append ("  <api:set attr=\"format\" value=\"").Append (this.EncodeValue (Input.Get ("format"))).Append ("\" />\n\n");

      builder.Append ("  <!-- The GET method corresponds to SELECT. -->\n");
      builder.Append ("  <api:script method=\"GET\">\n");
      builder.Append ("    <api:call op=\"rssadoGetFeed\">\n");
      builder.Append ("      <api:push/>\n");
      builder.Append ("    </api:call>\n");
      builder.Append ("  </api:script>\n");

      builder.Append ("</api:script>");

      return builder.ToString();
    }

    /// <summary>
    /// Escaped once, as the schema reader unescapes attribute values once.
    /// </summary>
    private string EncodeAttribute (string value)
    {
      if (EngineUtil.IsEmpty (value))
	return value;
      return EngineUtil.EscapeXml (value);
    }

    private string EncodeValue (string value)
    {
      if (EngineUtil.IsEmpty (value))
	return value;

      value = EngineUtil.EscapeXml (value);
      // Backslashes are doubled before brackets get theirs, so a[1] becomes a\[1\] and a\b becomes
      // a\\b; the other order would double the bracket escapes.
      value = value.Replace ("\\", "\\\\").Replace("[", "\\[").Replace("]", "\\]");
      return value;
    }


    /// <summary>
    /// With a value, padding runs from the raw value length to width, so width 8 and value id give
    /// name="id" plus 6 spaces. Without a value, width grows by the name length plus 3 for ="", so
    /// an empty xs:type at width 6 gives 16 spaces. Width 0 and no value give an empty string.
    /// </summary>
    private string FormatAttribute (string name, string value, int width)
    {
      TextBuilder builder = new TextBuilder();
      int length = 0;

      if (!EngineUtil.IsEmpty (name) && !EngineUtil.IsEmpty (value))
      {
	length = value.Length;
	builder.Append (name).Append ("=\"").Append (this.EncodeAttribute (value)).Append ("\"");
      }
      else if (width > 0)
      {
	width += name.Length + 3;
      }
      
      int position;
      
      for (position = length; position < width; position++)
	builder.Append (" ");

      return builder.ToString();
    }

    /// <summary>
    /// Filled by OnRow in arrival order and written out by BuildSchema in that order.
    /// </summary>
    IndexedList<SchemaColumn> columns = new IndexedList<SchemaColumn>();

    public void OnRow(AttributeItem row)
    {
      SchemaColumn column = new SchemaColumn();
      column.Name = row.Get("ColumnName");
      column.TypeName = row.Get("DataTypeName");
      // Stored as the text true or false so BuildSchema can write it directly and the size lookup
      // below can compare it.
      column.IsKey = EngineUtil.ParseBool(row.Get("IsKey"), false) ? "true" : "false";
      column.XPath = row.Get("other:xPath");
      column.ValueFormat = row.Get("other:valueFormat");

      int type = DataTypes.GetCode(column.TypeName);

      int[] sizes = DataTypes.GetSizes(this.Connection, type, null, null, null, column.IsKey.Equals("true"));
      
      // The three sizes from DataTypes.GetSizes become the prebuilt size attribute text.
      column.SizeAttributes = EngineMetadata.GetSizeAttributes(type, sizes[0], sizes[1], sizes[2]);

      // Each width holds the longest value seen so far for that field; a null value leaves it
      // unchanged.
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

  /// <summary>
  /// Text for one attr line; OnRow assigns each field.
  /// </summary>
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
