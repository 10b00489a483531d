using EvdeFen.Sql;

namespace rro230o
{
  class KiW : jV
  {
  public string bm() {
      return "";
    }

  /// <summary>
  /// Closing needs an explicit handle; an empty one is rejected before KjY.R is called.
  /// </summary>
  public void xh(pCS context) {
      var handle = context.OD ("handle");

      if (YW.Lv (handle))
	throw new Vf("Close", "Handle required by Close operation");

      KjY.R (handle);
    }
  }
}
