using System;

using EvdeFen;
using EvdeFen.Sql;

namespace rro230o
{
  /// <summary>
  /// Tests a connection by fetching the URI without parsing; with no URI it succeeds without any
  /// fetch.
  /// </summary>
  class Kif : KiY, jV
  {

  public string bm() {
      return "";
    }

  public void xh(pCS context)
  {
    T(context);

    if (!YW.Lv (w.Ua ("uri")))
    {
      try
      {
	w.cD("parsedata", "FALSE");
	C.ci(new KiQ(), w);
      }
      catch (Exception ex)
      {
	// Any failure is reported as a connection failure carrying the original message.
	throw new Vf("Connection failed", ex.Message);
      }
    }
  }
  }
}
