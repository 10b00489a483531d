using System;

using EvdeFen.Sql;

namespace rro230o
{
  class Kio : jV
  {
  public string bm() {
      return "";
    }

    public void xh(pCS context)
    {
      bool recurse = YW.sO(context.OD("recursenodes"), false);
      string xpath = context.OD("xpath");

      string handle;

      // XPath is required; surrounding whitespace is trimmed before use.
      if (YW.Lv(xpath))
	throw new Vf("DOMSearch", "XPath required by DOMSearch operation");
      
      xpath = xpath.Trim();
      handle = context.OD ("handle");

      if (!YW.Lv(handle))
      {
	var matches = KjH.u(KjY.I(context, handle), xpath, recurse);

	for (int index = 0; index < matches.X(); index++)
	{
	  context.yg("xpath", matches.v(index));
	  context.Fl();
	}
      }
      else
      {
	var previous = context.Uw("_xml");
	Kjp document = (Kjp)previous;

	string uri = context.OD("uri");
	string text = context.OD("text");

	if (!YW.Lv(uri))
	{
	  // A cached document is reused if it already matches the uri or text; otherwise a new handle
	  // is opened.
	  if (document == null || !document.nD(uri))
	  {
	    handle = KjY.o(1, uri, context.OD("schemafile"), context);
	    document = KjY.I(context, handle);
	  }
	}
	else if (!YW.Lv(text))
	{
	  if (document == null || !document.nD(text))
	  {
	    handle = KjY.o(3, text, context.OD("schemafile"), context);
	    document = KjY.I(context, handle);
	  }
	}
	else if (document == null)
	  throw new Vf("DOMSearch", "Unable to find XML object, make sure the file has been loaded.");

	try
	{
	  // With a cached document the current position is saved and restored after each match so the
	  // caller's cursor is unchanged.
	  string position = (handle == null) ? document.na() : "/";
	  pmE<String> matches = KjH.u(document, xpath, recurse);

	  // Exposes the document to nested work during the loop, then restores the previous value.
	  context.cS("_xml", document);

	  try
	  {
	    for (int index = 0; index < matches.X(); index++)
	    {
	      document.nV(matches.v(index));
	      context.yg("xpath", matches.v(index));
	      context.yg("xname", document.nc());

	      context.Fl();

	      if (position != null)
	        document.nV(position);
	    }
	  }
	  finally
	  {
	    if (position != null)
	      document.nV(position);

	    context.cS("_xml", previous);
	  }
	}
	finally
	{
	  // Only handles opened here are released; a cached document stays open.
	  if (handle != null)
	    KjY.R(handle);
	}
      }
    }
  }
}
