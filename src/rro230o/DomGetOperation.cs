/*
 * Copies values from an XML document into outputs. Each map:NAME input is a path, read under every
 * element a repeatelement xpath matches, or from the cursor when there is none. Without a handle,
 * the document is the one an enclosing DOMSearch shares.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class DomGetOperation : IOperation
  {
  public string bm() {
      return "";
    }

    public void Run(OperationContext context)
    {
      DomDocument document = DomHandles.Get (context, context.GetInput ("handle"));

    // Names lose the map: prefix, so map:title fills the output title.
    OrderedMap maps = EngineUtil.SelectByPrefix (context.GetInputs(), "map:*");
    
    if (maps.Size() == 0)
      throw new OperationException ("DOMGet", "At least one entry for map:* required by DOMGet operation");
    
    var paths = new IndexedList<string> ();
    
    if (context.GetInputCount ("repeatelement") > 0)
    {
      bool recurse = EngineUtil.ParseBool (context.GetInput ("recursenodes"), false);
      
    for (int index = 0; index < context.GetInputCount ("repeatelement"); index++)
    {
      String element = EngineUtil.ValueOrDefault (context.GetInput ("repeatelement", index), "");

      if (EngineUtil.IsEmpty (element))
        paths.Add ("");
      else
        paths.AddAll (DomXPath.FindPaths (document, element, recurse));
    }
    }
    else 
      paths.Add ("");

    // Item mode, the default, emits a row per path. Any other mode fills a single row with an
    // indexed value per path, using an empty string where nothing matched.
    var itemMode = EngineUtil.EqualsIgnoreCase (EngineUtil.ValueOrDefault (context.GetInput ("repeatmode"), "ITEM"), "ITEM");

    for (int row = 0; row < paths.Size(); row++)
    {
      var path = paths.Get (row);
      
      //In case repeat element names where provided...
      if (!EngineUtil.IsEmpty (path) && !path.EndsWith ("/"))
        path += "/";
      
      var keys = maps.GetKeys();

      while (keys.MoveNext())
      {
        var name = (String) keys.GetKey();
        var mapPath = (string) maps.Get (name);

        // A map path such as @id joined to a matched element reads that attribute. With an empty
        // row path, GetText starts at the cursor.
        var value = DomHandles.GetText(document, path + mapPath);

        if (itemMode)
        {
          if (value != null)
            context.SetOutput (name, value);
        }
        else
          context.SetOutput (name, (value == null ? "" : value), row);
      }
      
      if (itemMode)
        context.EmitRow();
    }
    
    if (!itemMode)
      context.EmitRow();
  }
  }
}
