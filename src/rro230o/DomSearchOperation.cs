/*
 * Finds the elements an xpath matches and emits one row per match with its path. With a handle it
 * only lists the matches in that document. Otherwise it uses the document an enclosing DOMSearch
 * shares, or opens one from uri or text. While each row is emitted, it points the cursor at the
 * match and publishes the document as _xml, so operations run for that row read relative to the
 * match.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class DomSearchOperation : IOperation
  {
  public string bm() {
      return "";
    }

    public void Run(OperationContext context)
    {
      bool recurse = EngineUtil.ParseBool(context.GetInput("recursenodes"), false);
      string xpath = context.GetInput("xpath");

      string handle;

      if (EngineUtil.IsEmpty(xpath))
	throw new OperationException("DOMSearch", "XPath required by DOMSearch operation");
      
      xpath = xpath.Trim();
      handle = context.GetInput ("handle");

      if (!EngineUtil.IsEmpty(handle))
      {
	var matches = DomXPath.FindPaths(DomHandles.Get(context, handle), xpath, recurse);

	for (int index = 0; index < matches.Size(); index++)
	{
	  context.SetOutput("xpath", matches.Get(index));
	  context.EmitRow();
	}
      }
      else
      {
	var previous = context.GetVariable("_xml");
	DomDocument document = (DomDocument)previous;

	string uri = context.GetInput("uri");
	string text = context.GetInput("text");

	if (!EngineUtil.IsEmpty(uri))
	{
	  // Reusing the shared document keeps an inner search on the outer one's cursor. A different
	  // source gets its own handle, which is closed at the end.
	  if (document == null || !document.IsLoadedFrom(uri))
	  {
	    handle = DomHandles.Open(1, uri, context.GetInput("schemafile"), context);
	    document = DomHandles.Get(context, handle);
	  }
	}
	else if (!EngineUtil.IsEmpty(text))
	{
	  if (document == null || !document.IsLoadedFrom(text))
	  {
	    handle = DomHandles.Open(3, text, context.GetInput("schemafile"), context);
	    document = DomHandles.Get(context, handle);
	  }
	}
	else if (document == null)
	  throw new OperationException("DOMSearch", "Unable to find XML object, make sure the file has been loaded.");

	try
	{
	  // The cursor is saved and restored after every row, so nested searches leave the outer
	  // position as they found it.
	  string position = (handle == null) ? document.GetCursorPath() : "/";
	  IndexedList<String> matches = DomXPath.FindPaths(document, xpath, recurse);

	  context.SetVariable("_xml", document);

	  try
	  {
	    for (int index = 0; index < matches.Size(); index++)
	    {
	      document.MoveCursor(matches.Get(index));
	      context.SetOutput("xpath", matches.Get(index));
	      context.SetOutput("xname", document.GetCursorName());

	      context.EmitRow();

	      if (position != null)
	        document.MoveCursor(position);
	    }
	  }
	  finally
	  {
	    if (position != null)
	      document.MoveCursor(position);

	    context.SetVariable("_xml", previous);
	  }
	}
	finally
	{
	  if (handle != null)
	    DomHandles.Close(handle);
	}
      }
    }
  }
}
