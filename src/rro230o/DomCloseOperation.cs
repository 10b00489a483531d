using EvdeFen.Sql;

namespace rro230o
{
  class DomCloseOperation : IOperation
  {
  public string bm() {
      return "";
    }

  /// <summary>
  /// Closing needs an explicit handle; an empty one is rejected before DomHandles.Close is called.
  /// </summary>
  public void Run(OperationContext context) {
      var handle = context.GetInput ("handle");

      if (EngineUtil.IsEmpty (handle))
	throw new OperationException("Close", "Handle required by Close operation");

      DomHandles.Close (handle);
    }
  }
}
