/*
 * Loads feed content from a URI or from inline text and hands it to an optional IContentListener.
 * With UseTransferForFiles off, a local file is read, decoded by byte order mark or XML
 * declaration, optionally converted by FileContentFormat and delivered whole. Any other source
 * goes through a FeedTransfer whose reader gets an HttpHeaderHandler, an XmlEncodingHandler or no
 * handler. Listener failures are parked in Error and rethrown after a URI load. Close sets the
 * shared closed flag before aborting the reader, so SampleSink can cut a read short after 4096
 * characters without it counting as a failure.
 */
using System;

using EvdeFen.Sql;

namespace rro230o
{
  class ContentLoader
  {
    protected internal ContentReader Reader = null;
    /// <summary>
    /// Listener failure waiting to be thrown: DeliverContent replaces any earlier one, while
    /// FlushListener only fills it when it is empty.
    /// </summary>
    protected internal OperationException Error = null;
    /// <summary>
    /// Set by Close; it makes later Close calls return at once and makes LoadContent treat the
    /// exception of an aborted read as a normal stop.
    /// </summary>
    private bool closed = false;
    internal HttpHeaderHandler HeaderHandler;
    internal IContentListener Listener;

    /// <summary>
    /// When false, a local file is read and delivered directly instead of going through a
    /// FeedTransfer.
    /// </summary>
    protected internal bool UseTransferForFiles = true;
    protected internal bool dft = false;

    /// <summary>
    /// BASE64, HTML or XML select a conversion of directly read file text; any other value, such as
    /// NONE, delivers it as decoded.
    /// </summary>
    protected internal String FileContentFormat = "NONE";

  public static String A = "pxml";
  public static String k = "/";
  
  protected internal void LoadContent (OperationContext context)
  {
    var connection = (IDataConnection) context.GetVariable ("connection");

    String fileLocation = context.GetInput ("filelocation");
    String uri = context.GetInput ("uri");

    String text = context.GetInput("text");

    bool ignoreContentType = EngineUtil.ParseBool (context.GetInput ("ignorecontenttype"), false);
    // parsedata defaults to true, so skipParsing is set only when that input parses as false.
    bool skipParsing = !EngineUtil.ParseBool (context.GetInput ("parsedata"), true);

    // When both are given, uri is used; text is delivered only when uri is empty.
    if (EngineUtil.IsEmpty(uri) && EngineUtil.IsEmpty(text))
      throw new TransferException("The uri or text attribute must be specified.");

    bool failed = false;
    dft = false;

    if (!EngineUtil.IsEmpty (uri))
    {
      try
      {
	FeedSourceKind kind = FeedSources.GetKind(uri, connection);

	if (kind == FeedSourceKind.NONE)
	  throw new TransferException("Could not resolve URI " + uri + ", check that a file exists there");

	if (kind == FeedSourceKind.FILE)
	{
	  // The file URI becomes a path combined with fileLocation, and that path replaces uri for the
	  // rest of the load.
	  uri = EngineUtil.CombinePath (fileLocation, EngineUtil.FileUriToPath (uri));

	  if (!UseTransferForFiles)
	  {
	    byte[] data = EngineUtil.ReadFileBytes(context, uri);
	    bool[] hasMark = new bool[1];
	    int[] offset = new int[1];

	    var encoding = XmlEncodingHandler.DetectXmlEncoding (data, "utf-8", hasMark, offset);

	    // Without a byte order mark the content is decoded from byte zero.
	    if (!hasMark[0])
	      offset[0] = 0;

	    var content = EngineUtil.Decode (data, offset[0], data.Length - offset[0], encoding);

	    if (FileContentFormat.Equals ("BASE64"))
	      content = EngineUtil.DecodeBase64(content);
	    else if (FileContentFormat.Equals ("HTML"))
	      content = EngineUtil.HtmlToXml(content);
	    else if (FileContentFormat.Equals ("XML"))
	      content = EngineUtil.UnescapeXml(content);
	    

	    // Local files are read whole and passed straight to DeliverContent, skipping the transfer pipeline.
	    this.DeliverContent(content);
	    
	    this.FlushListener();
	    return;
	  }
	}

	var request = context.NewItem();

	EngineUtil.CopyAttributes(context.GetInputs(), request, false);

	request.Set("URI", uri);
	EngineMetadata.CopyAuthSettings (request, connection);
	TransferSettings.CopyProxySettings(context, request, (FeedConnection)connection);

        var transfer = new FeedTransfer (context, request);

        // A set listener wins; otherwise, when parsing is off, SampleSink only samples the first bytes.
        if (this.Listener != null)
            transfer.SetSink(this.Listener);
        else if (skipParsing)
            transfer.SetSink(new SampleSink(this));

        // Only HTTP and HTTPS get a header handler, kept in HeaderHandler so the collected headers
        // stay reachable after the read.
        if (kind == FeedSourceKind.HTTP || kind == FeedSourceKind.HTTPS)
        {
            this.HeaderHandler = new HttpHeaderHandler(transfer, this.Listener);

            this.HeaderHandler.SetIgnoreContentType(ignoreContentType);

            this.Reader = ContentReaderFactory.GetInstance().Create(transfer, this.HeaderHandler);
        }
        else if (kind == FeedSourceKind.FILE)
            this.Reader = ContentReaderFactory.GetInstance().Create(transfer, new XmlEncodingHandler(transfer));
        else
            this.Reader = ContentReaderFactory.GetInstance().Create(transfer);

        var target = new TransferTarget(transfer.GetSink(), transfer.GetRequest());

        this.Reader.Read(target);
      }
      catch (Exception ex)
      {
        // Set before rethrowing so the finally block does not replace this exception with a stored
        // Error.
        failed = true;

        // An exception caused by closing from inside (as SampleSink does) is swallowed as a normal stop.
        if (this.closed)
          failed = false;
        else if (ex is OperationException)
          throw;
        else
          throw new TransferException(ex);
    }
    finally
    {
      // Always releases the transfer and flushes the listener; a stored Error is rethrown only
      // when nothing else failed.
      this.Release();
      this.FlushListener();

      if (!failed && this.Error != null)
        throw this.Error;
    }
  }
  else
  {
    // Inline text skips the transfer; a listener error stored in Error here is not rethrown by
    // this method.
    this.DeliverContent(text);
    this.FlushListener();
  }
}

  public void Close ()
  {
    if (this.closed)
      return;

    // closed is set before flushing and aborting so the interrupted read already counts as a stop;
    // exceptions from flush or abort are ignored.
    try
    {
      this.closed = true;
      this.FlushListener();

      if (this.Reader != null)
        this.Reader.Abort();
    }
    catch (Exception)
    {
    }
  }

  /// <summary>
  /// Only an OperationException from the listener is caught and stored; any other exception reaches
  /// the caller.
  /// </summary>
  public void DeliverContent (String content)
  {
    try
    {
      if (this.Listener != null)
        this.Listener.WriteText (content);
    }
    catch (OperationException ex)
    {
        this.Error = ex;
    }
  }

  /// <summary>
  /// Keeps the first stored error; a non-operation exception is wrapped in TransferException before
  /// being stored.
  /// </summary>
  public void FlushListener ()
    {
        try
        {
            if (this.Listener != null)
                this.Listener.Flush ();
        }
        catch (OperationException ex)
        {
            if (this.Error == null)
                this.Error = ex;
        }
        catch (Exception ex)
        {
            if (this.Error == null)
                this.Error = new TransferException (ex);
        }
    }

    private void Release()
    {
        if (this.Reader != null)
            this.Reader.Release();
    }
  }

  internal sealed class XmlEncodingHandler : TransferHandler
  {
  public XmlEncodingHandler (FeedTransfer transfer) : base(transfer)
  {
  }

  /// <summary>
  /// A byte order mark wins; otherwise the XML declaration is read, and a failure there falls back
  /// to defaultEncoding.
  /// </summary>
  public static string DetectXmlEncoding (byte[] data, string defaultEncoding, bool[] hasMark, int[] offset)
  {
    string detected = EngineUtil.DetectByteOrderMark (data, hasMark, offset);

    if (hasMark[0])
      return detected;

    try
    {
      return ReadDeclaredEncoding(data, defaultEncoding);
    }
    catch (OperationException)
    {
      return defaultEncoding;
    }
  }

  private static string ReadDeclaredEncoding(byte[] data, String defaultEncoding)
  {
    try
    {
      String encoding = defaultEncoding;
      int length = Math.Min(data.Length, 100);
      String header = EngineUtil.Decode(data, 0, length, "utf-8");

      if (header.StartsWith("<?xml"))
      {
        int attributeIndex = header.IndexOf("encoding=");
        int endIndex = header.IndexOf("?>");

        if (attributeIndex < endIndex)
        {
          // The value starts past the nine characters of encoding= and its opening quote, and ends
          // at the matching quote, which must come before '?>'.
          int valueStart = attributeIndex + 10;

          char quote = header[attributeIndex + 9];
          int valueEnd = header.IndexOf(quote, valueStart);

          if ((quote == '\'' || quote == '"') && valueEnd != -1 && valueEnd < endIndex)
            encoding = StringHelper.Slice(header, valueStart, valueEnd);
        }
      }

      return encoding;
    }
    catch (Exception ex)
    {
      throw new OperationException("getXMLData", ex.Message, ex);
    }
  }

  protected internal override String DetectEncoding (byte[] data, String defaultEncoding, bool[] hasMark, int[] offset)
  {
    return DetectXmlEncoding (data, defaultEncoding, hasMark, offset);
  }
  }

  sealed class HttpHeaderHandler : TransferHandler
  {
  private HashMap<string, string> headers = new HashMap<string, string>();
  private IContentListener listener = null;
  private bool ignoreContentType = false;

  public HttpHeaderHandler (FeedTransfer transfer, IContentListener listener) : base(transfer)
  {
    this.listener = listener;
  }

  public void SetIgnoreContentType (bool ignore)
  {
    this.ignoreContentType = ignore;
  }

  public override void OnHeader (string name, string value)
  {
    base.OnHeader (name, value);

    // Set-Cookie is never stored; a repeated header joins its values with commas, so Accept: a
    // then Accept: b gives a,b.
    if (!EngineUtil.EqualsIgnoreCase (name, "Set-Cookie"))
    {
      if (this.headers.ContainsKey (name.ToLower()))
      {
        value = this.headers.Get (name.ToLower()) + "," + value;
      }

      this.headers.Put (name.ToLower(), value);
    }
    
    // When Content-Type repeats, the value forwarded is the comma-joined one built above.
    if (this.listener == null || this.ignoreContentType || !EngineUtil.EqualsIgnoreCase(name, "Content-Type"))
      return;

    this.listener.SetContentType(value);
  }

  public HashMap<string, string> GetHeaders ()
  {
    return this.headers;
  }
  }

  sealed class SampleSink : ICharSink
  {
  private ContentLoader owner;
  private bool stopped = false;
  private int remaining = 4096;

  internal SampleSink (ContentLoader owner)
  {
    this.owner = owner;
  }
  
  public void Write (char[] buffer)
  {
    if (!this.stopped)
    {
      // Each write subtracts its length; writes of 3000 and 1500 characters take the budget to
      // 1096 then -404, so the second write calls Close.
      this.remaining -= buffer.Length;

      if (this.remaining <= 0)
      {
        owner.Close();
      }
    }
  }

  public void Write (char[] buffer, int start, int count)
  {
    if (!this.stopped)
    {
      this.remaining -= count;

      if (this.remaining <= 0)
      {
        owner.Close();
      }
    }
  }

  public void Begin ()
  {
    this.stopped = false;
    this.remaining = 4096;
  }

  public void Finish ()
  {
  }
  }
}
