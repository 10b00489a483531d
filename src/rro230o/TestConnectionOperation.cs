/*
 * When a uri is given, runs XmlRowsOperation on the same input with parsedata set to FALSE. Any
 * failure becomes a "Connection failed" OperationException carrying the exception's message.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class TestConnectionOperation : FeedOperation, IOperation
  {

  public string bm() {
      return "";
    }

  public void Run(OperationContext context)
  {
    Initialize(context);

    if (!EngineUtil.IsEmpty (Input.Get ("uri")))
    {
      try
      {
	Input.Set("parsedata", "FALSE");
	Context.RunOperation(new XmlRowsOperation(), Input);
      }
      catch (Exception ex)
      {
	throw new OperationException("Connection failed", ex.Message);
      }
    }
  }
  }
}
