using System;

using EvdeFen.Sql;

namespace rro230o
{
  class KiX
  {
    protected internal KET O = null;
    protected internal Vf N = null;
    private bool closed = false;
    internal Kia e;
    internal nU x;

    protected internal bool h = true;
    protected internal bool dft = false;

    protected internal String v = "NONE";

  public static String A = "pxml";
  public static String k = "/";
  
  /// <summary>
  /// Loads content from uri or inline text; uri takes precedence when both are given.
  /// </summary>
  protected internal void J (pCS context)
  {
    var connection = (IDataConnection) context.Uw ("connection");

    String fileLocation = context.OD ("filelocation");
    String uri = context.OD ("uri");

    String text = context.OD("text");

    bool ignoreContentType = YW.sh (context.OD ("ignorecontenttype"), false);
    bool skipParsing = !YW.sh (context.OD ("parsedata"), true);

    if (YW.Lv(uri) && YW.Lv(text))
      throw new US("The uri or text attribute must be specified.");

    bool failed = false;
    dft = false;

    if (!YW.Lv (uri))
    {
      try
      {
	KDp kind = KDg.I(uri, connection);

	if (kind == KDp.NONE)
	  throw new US("Could not resolve URI " + uri + ", check that a file exists there");

	if (kind == KDp.FILE)
	{
	  uri = YW.B (fileLocation, YW.W (uri));

	  if (!h)
	  {
	    byte[] data = YW.G(context, uri);
	    bool[] hasMark = new bool[1];
	    int[] offset = new int[1];

	    var encoding = Kim.s (data, "utf-8", hasMark, offset);

	    // Without a byte order mark the detected offset is ignored and decoding starts at byte 0.
	    if (!hasMark[0])
	      offset[0] = 0;

	    var content = YW.U (data, offset[0], data.Length - offset[0], encoding);

	    if (v.Equals ("BASE64"))
	      content = YW.WJ(content);
	    else if (v.Equals ("HTML"))
	      content = YW.Wh(content);
	    else if (v.Equals ("XML"))
	      content = YW.Lo(content);
	    

	    // Local files are read whole and passed straight to o, skipping the transfer pipeline.
	    this.o(content);
	    
	    this.M();
	    return;
	  }
	}

	var request = context.Fw();

	YW.Uj(context.Ug(), request, false);

	request.cD("URI", uri);
	mg.X (request, connection);
	KDo.v(context, request, (XR)connection);

        var transfer = new KDY (context, request);

        // A set listener wins; otherwise, when parsing is off, Kii only samples the first bytes.
        if (this.x != null)
            transfer.I(this.x);
        else if (skipParsing)
            transfer.I(new Kii(this));

        if (kind == KDp.HTTP || kind == KDp.HTTPS)
        {
            this.e = new Kia(transfer, this.x);

            this.e.A(ignoreContentType);

            this.O = KDU.u().f(transfer, this.e);
        }
        else if (kind == KDp.FILE)
            this.O = KDU.u().f(transfer, new Kim(transfer));
        else
            this.O = KDU.u().J(transfer);

        var target = new KDK(transfer.f(), transfer.C());

        this.O.jy(target);
      }
      catch (Exception ex)
      {
        failed = true;

        // An exception caused by closing from inside (as Kii does) is swallowed as a normal stop.
        if (this.closed)
          failed = false;
        else if (ex is Vf)
          throw;
        else
          throw new US(ex);
    }
    finally
    {
      // Always releases the transfer and flushes the listener; a stored error N is rethrown only
      // when nothing else failed.
      this.Release();
      this.M();

      if (!failed && this.N != null)
        throw this.N;
    }
  }
  else
  {
    this.o(text);
    this.M();
  }
}

  /// <summary>
  /// Idempotent: the closed flag stops repeated shutdowns, and errors while closing are ignored.
  /// </summary>
  public void f ()
  {
    if (this.closed)
      return;

    try
    {
      this.closed = true;
      this.M();

      if (this.O != null)
        this.O.jP();
    }
    catch (Exception)
    {
    }
  }

  public void o (String content)
  {
    try
    {
      if (this.x != null)
        this.x.E (content);
    }
    catch (Vf ex)
    {
        this.N = ex;
    }
  }

  /// <summary>
  /// Keeps only the first error raised while flushing so the earliest cause is reported.
  /// </summary>
  public void M ()
    {
        try
        {
            if (this.x != null)
                this.x.P ();
        }
        catch (Vf ex)
        {
            if (this.N == null)
                this.N = ex;
        }
        catch (Exception ex)
        {
            if (this.N == null)
                this.N = new US (ex);
        }
    }

    private void Release()
    {
        if (this.O != null)
            this.O.xj();
    }
  }

  internal sealed class Kim : KDV
  {
  public Kim (KDY transfer) : base(transfer)
  {
  }

  /// <summary>
  /// A byte order mark wins; otherwise the XML declaration is checked, falling back to the default
  /// encoding.
  /// </summary>
  public static string s (byte[] data, string defaultEncoding, bool[] hasMark, int[] offset)
  {
    string detected = YW.UK (data, hasMark, offset);

    if (hasMark[0])
      return detected;

    try
    {
      return ReadDeclaredEncoding(data, defaultEncoding);
    }
    catch (Vf)
    {
      return defaultEncoding;
    }
  }

  private static string ReadDeclaredEncoding(byte[] data, String defaultEncoding)
  {
    try
    {
      String encoding = defaultEncoding;
      // Only the first 100 bytes are searched for the declaration.
      int length = Math.Min(data.Length, 100);
      String header = YW.U(data, 0, length, "utf-8");

      if (header.StartsWith("<?xml"))
      {
        int attributeIndex = header.IndexOf("encoding=");
        int endIndex = header.IndexOf("?>");

        if (attributeIndex < endIndex)
        {
          // Skips past "encoding=" (9 characters) and the opening quote, which sits at index 9.
          int valueStart = attributeIndex + 10;

          char quote = header[attributeIndex + 9];
          int valueEnd = header.IndexOf(quote, valueStart);

          if ((quote == '\'' || quote == '"') && valueEnd != -1 && valueEnd < endIndex)
            encoding = pap.d(header, valueStart, valueEnd);
        }
      }

      return encoding;
    }
    catch (Exception ex)
    {
      throw new Vf("getXMLData", ex.Message, ex);
    }
  }

  protected internal override String lj (byte[] data, String defaultEncoding, bool[] hasMark, int[] offset)
  {
    String encoding = s (data, defaultEncoding, hasMark, offset);

    return encoding;
  }
  }

  sealed class Kia : KDV
  {
  private pKf<string, string> headers = new pKf<string, string>();
  private nU listener = null;
  private bool ignoreContentType = false;

  public Kia (KDY transfer, nU listener) : base(transfer)
  {
    this.listener = listener;
  }

  public void A (bool ignore)
  {
    this.ignoreContentType = ignore;
  }

  public override void F (string name, string value)
  {
    base.F (name, value);

    // Repeated headers are joined with commas, except Set-Cookie; keys are stored lowercase.
    if (!YW.sy (name, "Set-Cookie"))
    {
      if (this.headers.ContainsKey (name.ToLower()))
      {
        value = this.headers.q (name.ToLower()) + "," + value;
      }

      this.headers.bS (name.ToLower(), value);
    }
    
    // Content-Type is forwarded only when a listener exists and the caller has not asked to ignore
    // it.
    if (this.listener == null || this.ignoreContentType || !YW.sy(name, "Content-Type"))
      return;

    this.listener.v(value);
  }

  public pKf<string, string> C ()
  {
    return this.headers;
  }
  }

  /// <summary>
  /// Counts received characters and closes the owner once about 4096 have arrived, enough to
  /// confirm the connection.
  /// </summary>
  sealed class Kii : Kg
  {
  private KiX owner;
  private bool stopped = false;
  private int remaining = 4096;

  internal Kii (KiX owner)
  {
    this.owner = owner;
  }
  
  public void wy (char[] buffer)
  {
    if (!this.stopped)
    {
      this.remaining -= buffer.Length;

      if (this.remaining <= 0)
      {
        owner.f();
      }
    }
  }

  public void P (char[] buffer, int start, int count)
  {
    if (!this.stopped)
    {
      this.remaining -= count;

      if (this.remaining <= 0)
      {
        owner.f();
      }
    }
  }

  public void h ()
  {
    this.stopped = false;
    this.remaining = 4096;
  }

  public void m ()
  {
  }
  }
}
