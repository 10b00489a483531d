using System;

using EvdeFen.Sql;

namespace rro230o
{
  class Kij : jV
  {
  public string bm() {
      return "";
    }

    public void xh(pCS context)
    {
      Kjp document = KjY.I (context, context.OD ("handle"));

    pma maps = YW.OG (context.Ug(), "map:*");
    
    // Each map:* entry names an output field whose value is an xPath under each repeat element.
    if (maps.R() == 0)
      throw new Vf ("DOMGet", "At least one entry for map:* required by DOMGet operation");
    
    var paths = new pmE<string> ();
    
    if (context.Oe ("repeatelement") > 0)
    {
      bool recurse = YW.sO (context.OD ("recursenodes"), false);
      
    for (int index = 0; index < context.Oe ("repeatelement"); index++)
    {
      String element = YW.su (context.yQ ("repeatelement", index), "");

      // An empty repeat element reads from the document root.
      if (YW.Lv (element))
        paths.Add ("");
      else
        paths.d (KjH.u (document, element, recurse));
    }
    }
    else 
      paths.Add ("");

    // ITEM mode emits one row per path; any other mode fills one row with indexed values and emits
    // it at the end.
    var itemMode = YW.sy (YW.su (context.OD ("repeatmode"), "ITEM"), "ITEM");

    for (int row = 0; row < paths.X(); row++)
    {
      var path = paths.v (row);
      
      //In case repeat element names where provided...
      if (!YW.Lv (path) && !path.EndsWith ("/"))
        path += "/";
      
      var keys = maps.H();

      while (keys.FP())
      {
        var name = (String) keys.FD();
        var mapPath = (string) maps.A (name);

        var value = KjY.d(document, path + mapPath);

        if (itemMode)
        {
          // In item mode missing values are left out; in the other mode they become empty strings
          // to keep indexes aligned.
          if (value != null)
            context.yg (name, value);
        }
        else
          context.Sm (name, (value == null ? "" : value), row);
      }
      
      if (itemMode)
        context.Fl();
    }
    
    if (!itemMode)
      context.Fl();
  }
  }
}
