/*
 * Tokenizes XML incrementally, and HTML-like markup too in lenient settings. AppendText,
 * AppendChars or ParseSource add characters to InputBuffer, and Scan walks them with a
 * character-driven state machine that stores every span as an integer offset into that buffer.
 * Text, elements, attributes, comments, sections, directives and declarations are reported through
 * the Notify methods to an optional IDocumentSink. With buildDom set, an ElementNode tree is also
 * built, which ResolvePath and SelectPath navigate by slash-separated paths. Strict mode adds
 * namespace resolution and tag-balance checks, and when content is not cached, CompactBuffer drops
 * consumed input before each append and shifts every offset down. FinishParsing follows the last
 * append to flush trailing text and check the end state.
 */
namespace App.Cryptography {
	/// <summary>
	/// Relies on ConnectionBase for charset selection, option names it does not handle and
	/// pending-exception checks, calling into these from ParseSource, ApplyOption and Process.
	/// </summary>
	sealed class XmlTextParser: ConnectionBase {
		/// <summary>
		/// Pulls name=value pairs out of a declaration: group 1 is the name, group 2 an optional
		/// opening quote and group 3 the value. The value is read up to the matching quote when a
		/// quote was seen, and as a run of word characters otherwise; the trailing backreference
		/// consumes the closing quote.
		/// </summary>
		static RegexPattern DeclarationAttributePattern=new RegexPattern("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");
		/// <summary>
		/// Shared class bits per UTF-16 code unit: bit 1 marks whitespace for the scanner and for
		/// text trimming, bit 2 marks characters that may start a name, and bit 4 marks characters
		/// that may continue one. Instances read the table through charClasses and copy it before
		/// changing it.
		/// </summary>
		public static byte[] CharClassTable=new byte[65536];
		/// <summary>
		/// Namespace declarations per open element; strict mode pushes a scope at each start tag
		/// and pops it at the matching end tag.
		/// </summary>
		NamespaceScope namespaceScope;
		/// <summary>
		/// Result of the previous ResolvePath call, reused when the same absolute path is requested
		/// again.
		/// </summary>
		ElementNode lastResolvedNode;
		string lastResolvedPath;
		/// <summary>
		/// The offsets below are indexes into InputBuffer and shift together in CompactBuffer.
		/// rawStart..rawEnd spans the raw input behind the latest reported event, which
		/// GetTextContent returns.
		/// </summary>
		int rawStart;
		int rawEnd;
		/// <summary>
		/// Characters CompactBuffer has removed from the front of InputBuffer, added back to turn
		/// buffer offsets into offsets from the start of input.
		/// </summary>
		int discardedCount;
		/// <summary>
		/// Character data that has not been reported yet.
		/// </summary>
		int textStart;
		int textEnd;
		/// <summary>
		/// Span of the current name, attribute value, comment body, directive or section keyword.
		/// </summary>
		int tokenStart;
		int tokenEnd;
		/// <summary>
		/// Entity name between '&amp;' and its terminator, excluding both.
		/// </summary>
		int entityStart;
		int entityEnd;
		/// <summary>
		/// Offset of the '&lt;' that opened the current tag, set in state 2; an end tag uses it as
		/// the content end of the element it closes.
		/// </summary>
		int elementStart;
		/// <summary>
		/// Fills CharClassTable once per process. Each range ORs its bits in, so a code point
		/// listed under several calls keeps the union of their bits.
		/// </summary>
		static XmlTextParser() {
			// These five characters are the only code points given bit 1.
			CharClassTable[32]|=1;
			CharClassTable[9]|=1;
			CharClassTable[10]|=1;
			CharClassTable[13]|=1;
			CharClassTable[12]|=1;
			// Value 6 sets both bit 2 and bit 4, so each name-start character also counts as a
			// name character.
			CharClassTable[58]|=6;
			CharClassTable[95]|=6;
			for(int i=65; i<=90; ++i)
				CharClassTable[i]|=6;
			for(int i=97; i<=122; ++i)
				CharClassTable[i]|=6;
			for(int i=192; i<=214; ++i)
				CharClassTable[i]|=6;
			for(int i=216; i<=246; ++i)
				CharClassTable[i]|=6;
			for(int i=248; i<=767; ++i)
				CharClassTable[i]|=6;
			for(int i=880; i<=893; ++i)
				CharClassTable[i]|=6;
			for(int i=895; i<=8191; ++i)
				CharClassTable[i]|=6;
			for(int i=8204; i<=8205; ++i)
				CharClassTable[i]|=6;
			for(int i=8304; i<=8591; ++i)
				CharClassTable[i]|=6;
			for(int i=11264; i<=12271; ++i)
				CharClassTable[i]|=6;
			for(int i=12289; i<=55295; ++i)
				CharClassTable[i]|=6;
			for(int i=63744; i<=64975; ++i)
				CharClassTable[i]|=6;
			for(int i=65008; i<=65533; ++i)
				CharClassTable[i]|=6;
			// These characters get only bit 4, so they may continue a name but not begin one. A
			// digit right after '<' fails the bit-2 test in state 2, and the '<' is kept as text,
			// unless SetAllowLeadingDigit has added bit 2 to the digits.
			CharClassTable[45]|=4;
			CharClassTable[46]|=4;
			CharClassTable[183]|=4;
			for(int i=48; i<=57; ++i)
				CharClassTable[i]|=4;
			for(int i=768; i<=879; ++i)
				CharClassTable[i]|=4;
			for(int i=8255; i<=8256; ++i)
				CharClassTable[i]|=4;
		}
		/// <summary>
		/// Points at the shared table until EnsureOwnCharClasses gives this instance a private
		/// copy.
		/// </summary>
		byte[] charClasses=CharClassTable;
		/// <summary>
		/// Scanner state. 0 is character data and 8 the data right after markup. 2 and 1 read a tag
		/// name; 3 to 7, 11, 12 and 15 to 17 read attributes; 14 reads an entity in text; 13, 29
		/// and 18 read end tags; 19 to 28, 30 and 31 read comments, declarations, sections and
		/// directives. CompleteDocument accepts only 0 and 8 as end states.
		/// </summary>
		int state=0;
		NameTable nameTable=null;
		string elementName=null;
		string attributeName=null;
		/// <summary>
		/// Holds the input still needed for scanning. When cacheContent is on, it holds every
		/// character appended since the last reset, so DOM node offsets stay valid.
		/// </summary>
		protected internal System.Text.StringBuilder InputBuffer=null;
		bool strictMode=false;
		/// <summary>
		/// When set, start tags create ElementNode objects under CurrentNode, and character data is
		/// added to the current node's Text.
		/// </summary>
		bool buildDom=false;
		/// <summary>
		/// When false, each append first compacts InputBuffer, so offsets taken before the append
		/// may no longer point at the same characters.
		/// </summary>
		bool cacheContent=true;
		bool validateLessThan=true;
		bool allowReservedCharacters=false;
		bool markupFound=false;
		bool htmlComments=false;
		/// <summary>
		/// Names of the open elements in order. Kept only in strict mode, to check that each end
		/// tag matches the innermost open start tag.
		/// </summary>
		protected internal ObjectList OpenElements=null;
		protected internal ObjectList NamespaceDeclarations=null;
		bool recordNamespaces=true;
		string currentPath="";
		bool resolveXPathOnSet=true;
		protected internal ObjectList Attributes=null;
		protected internal ElementNode RootNode=null;
		protected internal ElementNode CurrentNode=null;
		/// <summary>
		/// Bit 1 makes unknown attribute prefixes go to OnError instead of throwing, and bit 2 does
		/// the same for element prefixes; the default 3 enables both.
		/// </summary>
		int prefixFlags=3;
		/// <summary>
		/// With this set, state 0 flushes text at each newline and holds back trailing whitespace
		/// (FlushText mode 3).
		/// </summary>
		bool splitTextOnNewline=true;
		bool inScript=false;
		bool preserveWhitespace=false;
		bool errorOnEmptyAttr=false;
		/// <summary>
		/// Index of the next character Scan reads. Scan runs until position reaches the end it was
		/// given, and each append passes position plus the appended length as that end.
		/// </summary>
		int position=0;
		/// <summary>
		/// Collects an attribute value whose raw text contained entities. Raw slices and resolved
		/// entity text are appended in order while hasEntityValue is set.
		/// </summary>
		CharBuffer attributeValue=new CharBuffer();
		bool hasEntityValue=false;
		IDocumentSink sink=null;
		bool checkPendingException=true;
		bool allowLeadingDigit=false;
		bool treatEntityAsText=false;
		protected internal bool KeepPrefixes=true;
		bool disableEvalEntityEvent=false;
		bool streamAttributes=false;
		int stringOptions=0;
		string detectedEncoding="";
		/// <summary>
		/// Qualified names of open elements in strict mode. ResolveElementName pushes them at start
		/// tags and pops them when a matching end tag arrives; DeclareCustomNamespace can fill in
		/// their namespace URIs later.
		/// </summary>
		System.Collections.Generic.Stack<QualifiedName> elementNameStack=new System.Collections.Generic.Stack<QualifiedName>();
		/// <summary>
		/// The sink is kept only if it implements IDocumentSink; any other object, or null, leaves
		/// sink null, so no callbacks are made.
		/// </summary>
		public XmlTextParser(object sink, object owner): base(owner) {
			if(sink is IDocumentSink)
				this.sink=(IDocumentSink)sink;
			Initialize();
		}
		/// <summary>
		/// Drops the parser's references to its buffers, lists and tree, then lets the base release
		/// its own.
		/// </summary>
		public override void ReleaseReferences(bool disposing) {
			OpenElements=null;
			namespaceScope=null;
			Attributes=null;
			NamespaceDeclarations=null;
			nameTable=null;
			RootNode=null;
			CurrentNode=null;
			InputBuffer=null;
			base.ReleaseReferences(disposing);
		}
		/// <summary>
		/// Gets or sets one named option. A get returns the value as text, with bools formatted as
		/// "True" or "False"; a set parses the value and returns an empty string. HasXPath,
		/// XContents, RawText and CurrentElementOffset act in only one direction, and the other
		/// direction falls through to the base class, as unknown names do.
		/// </summary>
		protected internal override string ApplyOption(ConfigRequest option) {
			if(option.NameEquals("IgnoreBadAttributePrefixes")) {
				if(option.IsGetRequest())
					return ""+GetIgnoreBadAttributePrefixes();
				else
					SetIgnoreBadAttributePrefixes(option.ParseBool());
			} else if(option.NameEquals("IgnoreBadElementPrefixes")) {
				if(option.IsGetRequest())
					return ""+GetIgnoreBadElementPrefixes();
				else
					SetIgnoreBadElementPrefixes(option.ParseBool());
			} else if(option.NameEquals("CacheContent")) {
				if(option.IsGetRequest())
					return ""+GetCaptureText();
				else
					SetCaptureText(option.ParseBool());
			} else if(option.NameEquals("DisableEvalEntityEvent")) {
				if(option.IsGetRequest())
					return ""+GetDisableEvalEntityEvent();
				else
					SetDisableEvalEntityEvent(option.ParseBool());
			} else if(option.NameEquals("HTMLComments")) {
				if(option.IsGetRequest())
					return ""+htmlComments;
				else
					htmlComments=option.ParseBool();
			} else if(option.NameEquals("ResolveXPathOnSet")) {
				if(option.IsGetRequest())
					return ""+resolveXPathOnSet;
				else
					resolveXPathOnSet=option.ParseBool();
			} else if(option.NameEquals("CustomNamespace")) {
				if(option.IsGetRequest())
					return "";
				else
					DeclareCustomNamespace(option.GetValueText());
			} else if(option.NameEquals("PreserveWhitespace")) {
				if(option.IsGetRequest())
					return ""+preserveWhitespace;
				else
					preserveWhitespace=option.ParseBool();
			} else if(option.NameEquals("ErrorOnEmptyAttr")) {
				if(option.IsGetRequest())
					return ""+errorOnEmptyAttr;
				else
					errorOnEmptyAttr=option.ParseBool();
			} else if(option.NameEquals("HasXPath") && !option.IsGetRequest())
				return ""+NodeExists(option.GetValueText());
			else if(option.NameEquals("CheckPendingException")) {
				if(option.IsGetRequest())
					return ""+checkPendingException;
				else
					checkPendingException=option.ParseBool();
			} else if(option.NameEquals("AllowLeadingDigit")) {
				if(option.IsGetRequest())
					return ""+GetAllowLeadingDigit();
				else
					SetAllowLeadingDigit(option.ParseBool());
			} else if(option.NameEquals("XContents") && option.IsGetRequest())
				return GetCurrentValue();
			else if(option.NameEquals("RawText") && option.IsGetRequest())
				return GetTextContent();
			else if(option.NameEquals("StringProcessingOptions")) {
				if(option.IsGetRequest())
					return ""+GetStringProcessingOptions();
				else
					this.SetStringProcessingOptions(option.ParseInt());
			} else if(option.NameEquals("CurrentElementOffset") && option.IsGetRequest()) {
				// Without caching, elementStart is relative to the compacted buffer, so adding
				// discardedCount gives the offset from the start of input. For example, 500
				// discarded characters and elementStart 12 give 512.
				if(!cacheContent)
					return ""+(discardedCount+elementStart);
				return ""+elementStart;
			} else if(option.NameEquals("ValidateLessThanSign")) {
				if(option.IsGetRequest())
					return ""+validateLessThan;
				else
					validateLessThan=option.ParseBool();
			} else if(option.NameEquals("AllowReservedCharacters")) {
				if(option.IsGetRequest())
					return allowReservedCharacters?"True":"False";
				else
					allowReservedCharacters=option.ParseBool();
			} else if(option.NameEquals("TreatEntityAsText")) {
				if(option.IsGetRequest())
					return ""+this.GetTreatEntityAsText();
				else
					this.SetTreatEntityAsText(option.ParseBool());
			} else
				return base.ApplyOption(option);
			return "";
		}
		protected internal bool GetTreatEntityAsText() {
			return treatEntityAsText;
		}
		protected internal void SetTreatEntityAsText(bool value) {
			treatEntityAsText=value;
		}
		protected internal bool GetDisableEvalEntityEvent() {
			return disableEvalEntityEvent;
		}
		protected internal void SetDisableEvalEntityEvent(bool value) {
			disableEvalEntityEvent=value;
		}
		protected internal int GetStringProcessingOptions() {
			return stringOptions;
		}
		protected internal void SetStringProcessingOptions(int value) {
			stringOptions=value;
		}
		/// <summary>
		/// Declares a namespace from text of the form prefix:uri, split at the first colon:
		/// "p:urn:x" gives prefix "p" and URI "urn:x". Text without a colon is ignored. While
		/// elements are open, only their already qualified names that have this prefix and an empty
		/// URI receive the URI; otherwise the declaration goes into the namespace scope.
		/// </summary>
		public void DeclareCustomNamespace(string value) {
			int colon=value.IndexOf(":", System.StringComparison.Ordinal);
			if(colon>-1) {
				var prefix=PacketUtil.SubstringRange(value, 0, colon);
				var uri=PacketUtil.Tail(value, colon+1);
				NamespaceDeclaration declaration=new NamespaceDeclaration(uri, prefix);
				if(recordNamespaces)
					NamespaceDeclarations.Add(declaration);
				int pending=elementNameStack.Count;
				if(pending>0)
					foreach(QualifiedName name in elementNameStack) {
						if(name.Prefix.Equals(prefix)&&name.NamespaceUri.Equals(""))
							name.NamespaceUri=uri;
					}
				else
					namespaceScope.Declare(declaration);
			}
		}
		/// <summary>
		/// Sets or clears bit 1 of prefixFlags; with flags 3, passing false gives 2.
		/// </summary>
		public void SetIgnoreBadAttributePrefixes(bool value) {
			prefixFlags=value?prefixFlags|1:prefixFlags&~1;
		}
		public bool GetIgnoreBadAttributePrefixes() {
			return!((prefixFlags&1)==0);
		}
		public void SetIgnoreBadElementPrefixes(bool value) {
			prefixFlags=value?prefixFlags|2:prefixFlags&~2;
		}
		public bool GetIgnoreBadElementPrefixes() {
			return!((prefixFlags&2)==0);
		}
		/// <summary>
		/// The readers below copy the raw, pending-text and token spans. Each span's start must not
		/// exceed its end.
		/// </summary>
		public string GetTextContent() {
			return InputBuffer.ToString(rawStart, rawEnd-rawStart);
		}
		public string GetPendingText() {
			return InputBuffer.ToString(textStart, textEnd-textStart);
		}
		public string GetValueText() {
			return InputBuffer.ToString(tokenStart, tokenEnd-tokenStart);
		}
		/// <summary>
		/// Returns the current attribute value. After an entity, the value is the collected
		/// attributeValue plus any raw slice still between tokenStart and tokenEnd. Otherwise it is
		/// that slice, or empty when the slice is empty or inverted.
		/// </summary>
		public string GetValueOrBuffer() {
			if(hasEntityValue) {
				if(tokenStart<tokenEnd)
					attributeValue.Append(InputBuffer.ToString(tokenStart, tokenEnd-tokenStart));
				return attributeValue.GetText();
			} else if(tokenEnd<=tokenStart)
				return "";
			return InputBuffer.ToString(tokenStart, tokenEnd-tokenStart);
		}
		public string GetBufferRange(int start, int end) {
			return InputBuffer.ToString(start, end-start);
		}
		/// <summary>
		/// Creates the lists and the namespace scope once; ResetState only clears them afterwards.
		/// </summary>
		void Initialize() {
			OpenElements=new ObjectList();
			namespaceScope=new NamespaceScope();
			Attributes=new ObjectList();
			NamespaceDeclarations=new ObjectList();
			this.ResetState();
		}
		/// <summary>
		/// Returns the scanner to its initial state with a fresh name table and an empty
		/// InputBuffer, and sets the charset back to UTF-8.
		/// </summary>
		void ResetState() {
			state=0;
			inScript=false;
			elementName="";
			this.attributeName="";
			position=0;
			elementStart=0;
			rawStart=0;
			rawEnd=0;
			discardedCount=0;
			textStart=0;
			textEnd=0;
			tokenStart=0;
			tokenEnd=0;
			entityStart=0;
			entityEnd=0;
			OpenElements.Clear();
			namespaceScope.Reset();
			RootNode=null;
			CurrentNode=null;
			Attributes.Clear();
			NamespaceDeclarations.Clear();
			nameTable=new NameTable();
			InputBuffer=new System.Text.StringBuilder();
			this.SetCharset("utf-8");
		}
		/// <summary>
		/// Ends the input: flushes trailing text and checks balance and end state, requiring a DOM
		/// when buildDom is on.
		/// </summary>
		public void FinishParsing() {
			CompleteDocument(true);
		}
		/// <summary>
		/// Reads the start of a file to pick its encoding. A UTF-8 byte order mark is consumed and
		/// nothing more is read, and a UTF-32 mark is consumed before returning. After a UTF-16
		/// mark, or with no mark, bytes are read up to the first '&gt;' and decoded in the chosen
		/// encoding. That text is fed to the scanner, so those bytes are not lost when the reader
		/// takes over.
		/// </summary>
		void ReadDeclaration(ByteSource source) {
			detectedEncoding="";
			bool hasTwoByteMark=false;
			GrowableByteBuffer header=new GrowableByteBuffer();
			int first=source.ReadByte()&255;
			int second=source.ReadByte()&255;
			int third=source.ReadByte()&255;
			// Only three bytes are read before this check, so a UTF-8 mark leaves the fourth byte
			// for the reader.
			if(first==0xEF&&second==0xBB&&third==0xBF)
				detectedEncoding="UTF-8";
			else {
				int fourth=source.ReadByte()&255;
				if(first==0x00&&second==0x00&&third==0xFE&&fourth==0xFF)
					detectedEncoding="UTF-32BE";
				else if(first==0xFF&&second==0xFE&&third==0x00&&fourth==0x00)
					detectedEncoding="UTF-32LE";
				else if(first==0xFE&&second==0xFF) {
					detectedEncoding="UTF-16BE";
					hasTwoByteMark=true;
				} else if(first==0xFF&&second==0xFE) {
					detectedEncoding="UTF-16LE";
					hasTwoByteMark=true;
				}
				// A UTF-16 mark is only two bytes long, so the third and fourth bytes already read
				// are content and start the header.
				if(!PacketUtil.HasNoText(detectedEncoding)) {
					if(!hasTwoByteMark)
						return;
					header.AppendBytes(new byte[] {(byte)third, (byte)fourth});
				} else {
					// With no mark, the first four bytes are compared with "<?" in both UTF-16
					// byte orders. Anything else is taken as UTF-8, and all four bytes go into the
					// header.
					if(first==0x00&&second==0x3C&&third==0x00&&fourth==0x3F)
						detectedEncoding="UTF-16BE";
					else if(first==0x3C&&second==0x00&&third==0x3F&&fourth==0x00)
						detectedEncoding="UTF-16LE";
					else
						detectedEncoding="UTF-8";
					header.AppendBytes(new byte[] {(byte)first, (byte)second, (byte)third, (byte)fourth});
				}
				byte current=0;
				// Stops at byte 62, the '>' character in single-byte form, or at the end of input.
				do {
					current=(byte)(source.ReadByte()&255);
					header.AppendByte(current);
				} while(current!=62&&source.Available()>0);
				string declaration=PacketUtil.DecodeString(header.ToArray(), detectedEncoding);
				// In a multi-byte encoding, byte 62 may be only part of a character, so bytes keep
				// coming until the decoded text really ends with '>'.
				while(!declaration.EndsWith(">", System.StringComparison.Ordinal)&&source.Available()>0) {
					header.AppendByte((byte)(source.ReadByte()&255));
					declaration=PacketUtil.DecodeString(header.ToArray(), detectedEncoding);
				}
				// The text passes through Scan, so a declaration is reported and may change
				// detectedEncoding before ParseSource sets the charset.
				this.AppendText(declaration);
			}
		}
		/// <summary>
		/// Parses a whole file: sniffs the encoding, then decodes the rest in chunks and scans each
		/// chunk as it arrives. When a DOM was built, the root element is then made current.
		/// </summary>
		public void ParseSource(string path) {
			ByteSource source=null;
			System.IO.TextReader reader=null;
			// New input can change what a path resolves to, so the path cache is cleared.
			lastResolvedPath="";
			try {
				source=new FileStreamSource(path);
				ReadDeclaration(source);
				this.SetCharset(detectedEncoding);
				// The reader takes the bytes ReadDeclaration left unread and decodes them with the
				// charset just set.
				reader=DictionaryUtil.OpenReader(new StreamByteSource(source), this.GetCharsetName());
				char[] chunk=new char[10000];
				int count=0;
				while((count=reader.Read(chunk, 0, chunk.Length))>0) {
					// Without caching, the already scanned prefix is dropped before the chunk is
					// added.
					if(cacheContent)
						InputBuffer.Append(chunk, 0, count);
					else {
						this.CompactBuffer();
						InputBuffer.Append(chunk, 0, count);
					}
					// Scans exactly the new characters, because position sits at the old end of
					// the buffer.
					Process(position+count);
					if(checkPendingException)
						this.ThrowPendingException();
				}
				// Selecting "/" makes the root element current and fills Attributes and
				// NamespaceDeclarations from it.
				if(RootNode!=null) {
					this.ValidateXPath("/");
				}
			} catch(System.IO.IOException ex) {
				// I/O failures are rethrown as error 303 with the original message appended.
				throw new ErrorCodeException(ex, 303, "Could not parse XML file: "+ErrorCodeException.MessageOf(ex));
			} finally {
				if(reader!=null) {
					try {
						reader.Close();
					} catch(System.IO.IOException) {
					}
				}
				// The source is disposed on its own only when no reader was opened; failures while
				// closing or disposing are ignored.
				if(reader==null&&source!=null) {
					try {
						source.Dispose();
					} catch(System.Exception) {
					}
				}
			}
		}
		public void SetCaptureText(bool value) {
			cacheContent=value;
		}
		public bool GetCaptureText() {
			return cacheContent;
		}
		public ObjectList GetAttributes() {
			return Attributes;
		}
		internal void AddAttribute(string name, string namespaceUri, string prefix, string value) {
			Attributes.Add(new AttributeInfo(name, namespaceUri, prefix, value));
		}
		public bool GetAllowLeadingDigit() {
			return allowLeadingDigit;
		}
		/// <summary>
		/// Turning this on makes digits pass the name-start test. The table is copied first, so the
		/// change affects only this instance.
		/// </summary>
		public void SetAllowLeadingDigit(bool value) {
			if(value) {
				this.EnsureOwnCharClasses();
				for(int digit=48; digit<58; ++digit)
					charClasses[digit]|=2;
			}
			allowLeadingDigit=value;
		}
		/// <summary>
		/// Building a DOM turns on strict mode and content caching, because node offsets index into
		/// InputBuffer. Turning it off disables caching, so the buffer is compacted on later
		/// appends.
		/// </summary>
		public void SetBuildDom(bool value) {
			buildDom=value;
			if(value) {
				strictMode=true;
				cacheContent=true;
			} else
				cacheContent=false;
		}
		/// <summary>
		/// Feeds more input. The text may end anywhere, even inside a tag, and scanning resumes
		/// from the saved state on the next call.
		/// </summary>
		public void AppendText(string text) {
			lastResolvedPath="";
			if(cacheContent)
				InputBuffer.Append(text);
			else {
				this.CompactBuffer();
				InputBuffer.Append(text);
			}
			int length=text.Length;
			Process(position+length);
		}
		/// <summary>
		/// A null array or a negative offset is ignored. A count past the end of the array is
		/// clipped: with 10 characters, offset 8 and count 5, only 2 characters are appended.
		/// </summary>
		public void AppendChars(char[] chars, int offset, int count) {
			if(chars==null||offset<0)
				return;
			lastResolvedPath="";
			if(offset+count>chars.Length)
				count=chars.Length-offset;
			if(cacheContent)
				InputBuffer.Append(chars, offset, count);
			else {
				this.CompactBuffer();
				InputBuffer.Append(chars, offset, count);
			}
			lastResolvedPath="";
			Process(position+count);
		}
		/// <summary>
		/// Reports pending text as plain text, then starts over with an empty buffer and cleared
		/// path state. The empty append afterwards only runs the pending-exception check.
		/// </summary>
		public void ResetParser() {
			// When no text span is open in a text state, everything from textStart up to the scan
			// position becomes the pending text.
			if(textStart>=textEnd&&(state==8||state==0||state==14))
				textEnd=position;
			FlushText(0);
			this.ResetState();
			currentPath="";
			lastResolvedPath="";
			lastResolvedNode=null;
			AppendText("");
			markupFound=false;
		}
		/// <summary>
		/// In text states, rawEnd and textEnd are moved up to the scan position, so text after the
		/// last tag is flushed with its trailing whitespace reported separately. Strict mode then
		/// rejects open elements (206), and buildDom with requireDom rejects input that built no
		/// node (210). Any state other than 0 or 8, such as input ending inside a tag or entity,
		/// fails with 205, as does strict input without markup. markupFound is cleared for the next
		/// document.
		/// </summary>
		internal void CompleteDocument(bool requireDom) {
			rawEnd=position;
			if(textStart>=textEnd&&(state==8||state==0||state==14))
				textEnd=position;
			FlushText(2);
			if(strictMode) {
				if(OpenElements.Count>0)
					throw new ErrorCodeException(206, "Document contains unbalanced elements.");
			}
			if(buildDom) {
				if(requireDom&&CurrentNode==null)
					throw new ErrorCodeException(210, "DOM tree unavailable: no XML markup was found in input text.");
			}
			if(state!=0&&state!=8)
				throw new ErrorCodeException(205, "Invalid end state for parser.");
			if(strictMode&&!markupFound)
				throw new ErrorCodeException(205, "no XML markup was found in input text.");
			markupFound=false;
		}
		/// <summary>
		/// Returns the current element's raw content from InputBuffer; it is empty when there is no
		/// current node or content is not cached.
		/// </summary>
		public string GetCurrentValue() {
			if(CurrentNode==null||!cacheContent)
				return"";
			return this.GetBufferRange(CurrentNode.ContentStart, CurrentNode.ContentEnd);
		}
		/// <summary>
		/// Returns the character data collected into the node while it was current, with entities
		/// decoded when buildDom is on.
		/// </summary>
		public string GetCurrentNodeText() {
			if(CurrentNode==null)
				return"";
			else
				return CurrentNode.Text.ToString();
		}
		/// <summary>
		/// An empty path, ".", or a missing DOM gives false instead of an exception.
		/// </summary>
		public bool NodeExists(string path) {
			if(path==null||path.Equals("")||path.Equals("."))
				return false;
			else if(RootNode==null)
				return false;
			else
				return ResolvePath(path)!=null;
		}
		/// <summary>
		/// Resolves a slash-separated path. A leading '/' starts at RootNode; otherwise the walk
		/// starts at CurrentNode, or at the root when there is none. The remaining steps are split
		/// on '/' and passed to ElementNode.Resolve, so "/" alone has no steps and yields the root.
		/// </summary>
		public ElementNode ResolvePath(string path) {
			bool absolute;
			ElementNode node;
			PathTokenizer tokens;
			// Only absolute paths are served from the cache, because a relative result depends on
			// CurrentNode, which SelectPath moves.
			if(path.Equals(lastResolvedPath)&&lastResolvedPath.StartsWith("/", System.StringComparison.Ordinal))
				return lastResolvedNode;
			else {
				lastResolvedPath=path;
				absolute=false;
				if(path.StartsWith("/", System.StringComparison.Ordinal)) {
					absolute=true;
					path=PacketUtil.Tail(path, 1);
				}
				node=null;
				if(!absolute&&CurrentNode!=null)
					node=CurrentNode;
				else
					node=RootNode;
				tokens=new PathTokenizer(path, "/");
				if(tokens.HasMoreTokens()&&node!=null)
					node=node.Resolve(tokens, absolute);
				// A null result is cached as well; EmitStartElement clears the cached path in that
				// case, so a node added later can still match.
				lastResolvedNode=node;
				return node;
			}
		}
		/// <summary>
		/// Like SelectPath, but a path that does not resolve throws 207.
		/// </summary>
		public void ValidateXPath(string path) {
			if(path==null||path.Equals("")||path.Equals("."))
				return;
			else {
				if(!SelectPath(path))
					throw new ErrorCodeException(207, "Invalid XPath.");
			}
		}
		/// <summary>
		/// Makes the element at the path current and returns whether it was found; a failed lookup
		/// leaves the selection unchanged. Throws 210 when no DOM was built.
		/// </summary>
		public bool SelectPath(string path) {
			if(path==null||path.Equals("")||path.Equals("."))
				return false;
			else {
				if(RootNode==null)
					throw new ErrorCodeException(210, "DOM tree unavailable (set BuildDOM to true and reparse).");
				ElementNode node=ResolvePath(path);
				if(node!=null) {
					CurrentNode=node;
					// Attributes and NamespaceDeclarations now refer to the selected node's lists,
					// so GetAttributes reflects the selection.
					Attributes=CurrentNode.Attributes;
					NamespaceDeclarations=CurrentNode.Namespaces;
					// With resolveXPathOnSet, currentPath is the node's path as GetPath returns
					// it, not the text the caller passed.
					if(resolveXPathOnSet)
						path=node.GetPath();
					currentPath=path;
				}
				return node!=null;
			}
		}
		/// <summary>
		/// Lenient when not strict, or when reserved characters are allowed. Lenient parsing keeps
		/// a stray '&lt;' or a bare '&amp;' as text and accepts bad name characters instead of
		/// throwing.
		/// </summary>
		bool IsLenient() {
			return!strictMode||allowReservedCharacters;
		}
		/// <summary>
		/// Reports resolved entity text as its own text event and moves the raw and text starts
		/// past it; empty text is dropped.
		/// </summary>
		void EmitEntityText(string text) {
			if(text.Length<=0)
				return;
			NotifyText(text);
			if(buildDom&&CurrentNode!=null)
				CurrentNode.Text+=text;
			rawStart=rawEnd;
			textStart=textEnd;
		}
		/// <summary>
		/// Sends pending text from textStart to textEnd. Mode 0 sends it as text and mode 1 as
		/// whitespace. Mode 2 sends trailing whitespace separately through NotifyWhitespace,
		/// unless whitespace is preserved. Mode 3 holds back trailing whitespace and leaves
		/// textStart at it, so the next flush still includes it.
		/// </summary>
		void FlushText(int mode) {
			string text;
			int last;
			if(textStart>=textEnd) {
				if(preserveWhitespace||state!=8)
					textStart=position;
			} else {
				switch(mode) {
					case (0):
						text=GetPendingText();
						NotifyText(text);
						if(buildDom&&CurrentNode!=null)
							CurrentNode.Text+=text;
						break;
					case (1):
						this.NotifyWhitespace(GetPendingText());
						break;
					case (2):
						last=textEnd;
						if(!preserveWhitespace) {
							// Bit 1 marks whitespace. For "ab  ", the loop stops with last just
							// after "b", so "ab" goes out as text and the two spaces as
							// whitespace.
							while(last>textStart&&((charClasses[InputBuffer[last-1]]&1)!=0))
								--last;
						}
						if(last>textStart) {
							text=InputBuffer.ToString(textStart, last-textStart);
							NotifyText(text);
							if(buildDom&&CurrentNode!=null)
								CurrentNode.Text+=text;
						}
						if(last<textEnd)
							this.NotifyWhitespace(InputBuffer.ToString(last, textEnd-last));
						break;
					case (3):
						last=textEnd;
						while(last>textStart&&((charClasses[InputBuffer[last-1]]&1)!=0))
							--last;
						if(last>textStart) {
							text=InputBuffer.ToString(textStart, last-textStart);
							NotifyText(text);
							rawStart=rawEnd;
							if(buildDom&&CurrentNode!=null)
								CurrentNode.Text+=text;
						}
						// Returning here skips the reset below, so the held-back whitespace
						// becomes the start of the next pending text.
						textStart=last;
						return;
				}
				rawStart=rawEnd;
				textStart=textEnd;
			}
		}
		/// <summary>
		/// Writes the character an entity name stands for into output. It handles the five
		/// predefined names, decimal references such as #65 and hexadecimal ones such as #x41. Any
		/// other name, or a number that fails to parse, writes nothing, which ResolveEntity treats
		/// as unknown.
		/// </summary>
		void DecodeEntity(System.Text.StringBuilder buffer, int start, int end, CharBuffer output) {
			int length=end-start;
			if(length==2&&buffer[start]=='l'&&buffer[start+1]=='t')
				output.Append('<');
			else if(length==2&&buffer[start]=='g'&&buffer[start+1]=='t')
				output.Append('>');
			else if(length==3&&buffer[start]=='a'&&buffer[start+1]=='m'&&buffer[start+2]=='p')
				output.Append('&');
			else if(length==4&&buffer[start]=='a'&&buffer[start+1]=='p'&&buffer[start+2]=='o'&&buffer[start+3]=='s')
				output.Append('\'');
			else if(length==4&&buffer[start]=='q'&&buffer[start+1]=='u'&&buffer[start+2]=='o'&&buffer[start+3]=='t')
				output.Append('"');
			else if(length>0&&buffer[start]=='#') {
				try {
					if(buffer[start+1]=='x') {
						output.Append((char)PacketUtil.ParseHex(buffer.ToString(start+2, end-(start+2))));
					} else {
						output.Append((char)int.Parse(buffer.ToString(start+1, end-(start+1))));
					}
				} catch(System.Exception) {
				}
			}
		}
		/// <summary>
		/// Builds the replacement for the entity between entityStart and entityEnd. Names are
		/// decoded only when buildDom is on or stringOptions is 1. Otherwise, or when decoding
		/// finds nothing, the entity is copied back as '&amp;' and its name, plus ';' when ';'
		/// ended it. For example, "&amp;amp;" yields "&amp;" with a DOM and "&amp;amp;" without
		/// one.
		/// </summary>
		string ResolveEntity(char terminator) {
			CharBuffer result=new CharBuffer(16);
			if(buildDom||stringOptions==1) {
				this.DecodeEntity(InputBuffer, entityStart, entityEnd, result);
			}
			if(result.GetLength()==0) {
				string entity=GetBufferRange(entityStart, entityEnd);
				// An '&' with no name after it, as in "a & b", throws 204 when not lenient;
				// InputBuffer[entityStart-1] is that '&'.
				if(!this.IsLenient()&&PacketUtil.HasNoText(entity))
					throw new ErrorCodeException(204, "Unescaped character "+InputBuffer[entityStart-1]+" in the XML");
				result.Append('&');
				result.Append(entity);
				// When another character ended the entity, that character is not part of it, and
				// the caller scans it again.
				if(terminator==';')
					result.Append(terminator);
			}
			// Unless disabled, the sink may replace the result; it receives the raw name between
			// '&' and the terminator, even when the name was decoded.
			if(!disableEvalEntityEvent) {
				string name=GetBufferRange(entityStart, entityEnd);
				this.ExpandCustomEntity(name, result);
			}
			return result.GetText();
		}
		/// <summary>
		/// Interns the tag name just read and starts a new token after it. Strict mode opens a
		/// namespace scope and records the open element here, before attributes are read, so this
		/// tag's xmlns attributes land in the new scope.
		/// </summary>
		void EndElementName() {
			elementName=nameTable.Intern(InputBuffer, tokenStart, tokenEnd);
			tokenStart=position;
			this.attributeName="";
			if(strictMode) {
				namespaceScope.PushScope();
				OpenElements.Add(elementName);
			}
		}
		void EndAttributeName() {
			this.attributeName=nameTable.Intern(InputBuffer, tokenStart, tokenEnd);
			tokenStart=position;
		}
		/// <summary>
		/// Finishes one attribute. In strict mode, an attribute whose name starts with "xmlns"
		/// becomes a namespace declaration: "xmlns:p" declares prefix "p", and plain "xmlns"
		/// declares the empty prefix. Other attributes are streamed, or qualified and stored; when
		/// the prefix lookup throws, the unqualified name is stored instead.
		/// </summary>
		void EndAttribute() {
			if(strictMode&&this.attributeName.StartsWith("xmlns", System.StringComparison.Ordinal)) {
				string prefix="";
				int colon=this.attributeName.IndexOf(":", System.StringComparison.Ordinal);
				if(colon>0)
					prefix=PacketUtil.Tail(this.attributeName, colon+1);
				string uri=this.GetValueText();
				NamespaceDeclaration declaration=new NamespaceDeclaration(uri, prefix);
				if(recordNamespaces)
					NamespaceDeclarations.Add(declaration);
				namespaceScope.Declare(declaration);
				// Attributes earlier in the same tag were qualified without this declaration, so
				// those with the declared prefix receive the URI now.
				for(int i=0; i<Attributes.Count; ++i) {
					AttributeInfo attribute=(AttributeInfo)Attributes[i];
					if(attribute!=null&&prefix.Equals(attribute.GetPrefix()))
						attribute.SetNamespaceUri(uri);
				}
				NotifyNamespace(prefix, uri);
			} else {
				if(streamAttributes)
					NotifyAttribute(this.attributeName, this.GetValueOrBuffer());
				else {
					QualifiedName name=null;
					try {
						name=QualifyAttributeName(this.attributeName);
					} catch(ErrorCodeException) {
						name=new QualifiedName(this.attributeName);
					}
					AddAttribute(name.LocalName, name.NamespaceUri, name.Prefix, this.GetValueOrBuffer());
				}
			}
			// Clears the name, the token start and the entity flag so the next attribute starts
			// fresh.
			this.attributeName="";
			tokenStart=position;
			hasEntityValue=false;
		}
		/// <summary>
		/// A self-closing tag produces a start event followed at once by an end event flagged as
		/// empty.
		/// </summary>
		void EmitEmptyElement() {
			EmitStartElement(true);
			EmitEndElement(true);
		}
		/// <summary>
		/// Reports a start tag. With buildDom, it adds a new node as a child of CurrentNode,
		/// passing the tag's start offset and the offset just after '&gt;', and makes the new node
		/// current.
		/// </summary>
		void EmitStartElement(bool empty) {
			QualifiedName name;
			// A SCRIPT start tag in any letter case turns on inScript. Later start tags are then
			// rescanned as text, while "</", "<!" and "<?" are still handled.
			if(elementName.Length==6&&PacketUtil.SameIgnoreCase("SCRIPT", elementName))
				inScript=true;
			if(buildDom||strictMode) {
				// Strict mode qualifies the name through the namespace scope. Otherwise the name
				// is kept whole or stripped of its prefix according to KeepPrefixes, and gets no
				// namespace.
				if(strictMode)
					name=this.ResolveElementName(elementName, true);
				else
					name=new QualifiedName(KeepPrefixes?elementName:StripPrefix(elementName));
				NotifyStartElement(name.NamespaceUri, name.LocalName, elementName, empty);
				if(buildDom) {
					CurrentNode=new ElementNode(CurrentNode, name, Attributes, NamespaceDeclarations, elementStart, position);
					// A node without a parent is the first node and becomes the root.
					if(CurrentNode.GetParent()==null)
						RootNode=CurrentNode;
					else
						CurrentNode.GetParent().AddChild(CurrentNode);
					if(lastResolvedNode==null&&lastResolvedPath!=null&&lastResolvedPath.Length>0)
						lastResolvedPath="";
				}
			} else
				NotifyStartElement("", KeepPrefixes?elementName:StripPrefix(elementName), elementName, empty);
			rawStart=rawEnd;
		}
		/// <summary>
		/// Reports an end tag after flushing pending text. With a DOM, it closes CurrentNode and
		/// moves up to the parent. In strict mode, the name must match the innermost open element
		/// or error 201 is thrown, and the namespaces declared in that element's scope are reported
		/// as ended.
		/// </summary>
		void EmitEndElement(bool empty) {
			FlushText(0);
			// An empty element's end reuses the start tag's name; a real end tag takes the name
			// just read.
			string name=empty?elementName:nameTable.Intern(InputBuffer, tokenStart, tokenEnd);
			if(inScript&&PacketUtil.SameIgnoreCase(name, "SCRIPT"))
				inScript=false;
			if(buildDom||strictMode) {
				QualifiedName qualified;
				if(strictMode)
					qualified=this.ResolveElementName(name, false);
				else
					qualified=new QualifiedName(KeepPrefixes?name:StripPrefix(name));
				if(buildDom&&CurrentNode!=null) {
					CurrentNode.End=position;
					// An empty element has no content. Otherwise the content ends at the '<' of
					// the end tag, which is offset 5 in "<a>hi</a>".
					if(empty)
						CurrentNode.ContentEnd=CurrentNode.ContentStart;
					else
						CurrentNode.ContentEnd=elementStart;
					// With preserved whitespace, whitespace-only content was reported as
					// whitespace and never added to Text, so it is stored here.
					if(preserveWhitespace&&CurrentNode.GetText().Length==0) {
						if(CurrentNode.ContentEnd>CurrentNode.ContentStart) {
							bool allWhitespace=true;
							for(int i=CurrentNode.ContentStart; i<CurrentNode.ContentEnd; ++i) {
								if(((charClasses[InputBuffer[i]]&1)==0))
									allWhitespace=false;
							}
							if(allWhitespace) {
								string content=this.GetBufferRange(CurrentNode.ContentStart, CurrentNode.ContentEnd);
								CurrentNode.SetText(content);
							}
						}
					}
				}
				ElementNode parent=CurrentNode==null?null:CurrentNode.GetParent();
				NotifyEndElement(qualified.NamespaceUri, qualified.LocalName, name, empty);
				// The root has no parent, so it stays current after its own end tag.
				if(buildDom&&parent!=null)
					CurrentNode=parent;
				if(strictMode) {
					if(OpenElements.IsEmpty()||!name.Equals(ListHelper.LastOrNull(OpenElements)))
						throw new ErrorCodeException(201, "Unbalanced element tag: "+name);
					OpenElements.RemoveAt(OpenElements.Count-1);
					System.Collections.Generic.IList<NamespaceDeclaration> declared=namespaceScope.InnermostDeclarations();
					if(declared!=null) {
						NamespaceDeclaration declaration=null;
						for(int i=0; i<declared.Count; ++i) {
							declaration=declared[i];
							NotifyNamespaceEnd(declaration.GetUri());
						}
					}
					namespaceScope.PopScope();
				}
			} else {
				NotifyEndElement("", KeepPrefixes?name:StripPrefix(name), name, empty);
			}
			tokenStart=position;
			rawStart=rawEnd;
		}
		/// <summary>
		/// Reports the comment body between "&lt;!--" and "--&gt;".
		/// </summary>
		void EmitComment() {
			FlushText(0);
			NotifyComment(this.GetValueText());
			rawStart=rawEnd;
		}
		/// <summary>
		/// Reports the text between "&lt;?" and "?&gt;" as a declaration. The pairs after the first
		/// space are parsed with DeclarationAttributePattern, and an encoding value replaces
		/// detectedEncoding. For example, "xml version='1.0' encoding='UTF-16'" yields two
		/// attributes and sets the encoding to UTF-16. The collected attributes are cleared after
		/// the event.
		/// </summary>
		void EmitXmlDeclaration() {
			FlushText(0);
			string declaration;
			if(tokenStart<tokenEnd)
				declaration=GetBufferRange(tokenStart, tokenEnd);
			else
				declaration="";
			int space=declaration.IndexOf(" ", System.StringComparison.Ordinal);
			if(space>-1) {
				string rest=PacketUtil.Tail(declaration, space+1);
				RegexMatch match=DeclarationAttributePattern.Match(rest);
				if(match.Succeeded()) {
					do {
						string name=match.GroupValue(1);
						string value=match.GroupValue(3);
						if(PacketUtil.SameIgnoreCase(name, "encoding"))
							detectedEncoding=value;
						if(streamAttributes)
							NotifyAttribute(name, value);
						else
							Attributes.Add(new AttributeInfo(name, "", "", value));
					} while(match.NextMatch());
				}
			}
			NotifyXmlDeclaration(declaration);
			if(!streamAttributes)
				Attributes.Clear();
			rawStart=rawEnd;
			tokenStart=position;
		}
		void EmitDirective() {
			FlushText(0);
			this.NotifyDirective(this.GetValueText());
			rawStart=rawEnd;
		}
		/// <summary>
		/// Reports a "&lt;![keyword[...]]&gt;" section with its trimmed keyword and its content;
		/// only CDATA content is added to the current node's Text.
		/// </summary>
		void EmitSection() {
			string keyword=this.GetValueText();
			string content="";
			if(textEnd>textStart)
				content=GetPendingText();
			NotifyCData(keyword.Trim(), content);
			if(buildDom&&keyword.Equals("CDATA")&&CurrentNode!=null)
				CurrentNode.Text+=content;
			rawStart=rawEnd;
			textStart=position;
			tokenStart=position;
		}
		/// <summary>
		/// A start tag's name is qualified and pushed. An end tag pops the stack only when its full
		/// name matches the top; a mismatched name is qualified on its own, and an empty stack
		/// throws 201.
		/// </summary>
		QualifiedName ResolveElementName(string name, bool opening) {
			QualifiedName qualified=null;
			if(opening) {
				qualified=QualifyElementName(name);
				elementNameStack.Push(qualified);
			} else {
				try {
					qualified=elementNameStack.Peek();
				} catch(System.Exception) {
					throw new ErrorCodeException(201, "Unbalanced element tag: "+name);
				}
				if(qualified.FullName.Equals(name))
					elementNameStack.Pop();
				else
					qualified=QualifyElementName(name);
			}
			return qualified;
		}
		QualifiedName QualifyElementName(string name) {
			string fullName=name;
			int colon=fullName.IndexOf(':');
			string localName=null;
			string prefix=null;
			if(colon>0) {
				localName=PacketUtil.Tail(fullName, colon+1);
				prefix=PacketUtil.SubstringRange(fullName, 0, colon);
			} else {
				localName=fullName;
				prefix="";
			}
			string uri=this.LookupElementNamespace(prefix);
			return new QualifiedName(prefix, localName, uri, name);
		}
		/// <summary>
		/// Finds the URI for an element prefix, including the empty prefix. An unknown prefix gives
		/// an empty URI after OnError when bit 2 of prefixFlags is set, and throws 202 otherwise.
		/// </summary>
		string LookupElementNamespace(string prefix) {
			NamespaceDeclaration declaration=namespaceScope.Lookup(prefix);
			if(declaration==null) {
				string message="Unknown element prefix (can't find namespace).";
				if(this.GetIgnoreBadElementPrefixes())
					OnError(202, message);
				else
					throw new ErrorCodeException(202, message);
				return"";
			} else
				return declaration.GetUri();
		}
		/// <summary>
		/// Unprefixed attributes take no namespace, so the empty prefix returns "" without a
		/// lookup.
		/// </summary>
		string LookupAttributeNamespace(string prefix) {
			if(prefix==null||prefix.Length==0)
				return"";
			NamespaceDeclaration declaration=namespaceScope.Lookup(prefix);
			if(declaration==null) {
				string message="Unknown attribute prefix (can't find namespace).";
				if(this.GetIgnoreBadAttributePrefixes())
					OnError(203, message);
				else
					throw new ErrorCodeException(203, message);
				return"";
			} else
				return declaration.GetUri();
		}
		/// <summary>
		/// Only a colon after the first character counts: "p:a" gives "a", while ":a" is returned
		/// whole.
		/// </summary>
		string StripPrefix(string name) {
			int colon=name.IndexOf(':');
			string localName=null;
			if(colon>0)
				localName=PacketUtil.Tail(name, colon+1);
			else
				localName=name;
			return localName;
		}
		/// <summary>
		/// Removes scanned input from the front of InputBuffer and shifts every offset down,
		/// clamping at 0. In state 0, when pending text starts before rawStart, only the characters
		/// before that text go, so it can still be flushed. Outside that case, rawStart 120 with
		/// tokenStart 125 and position 150 leaves tokenStart 5, position 30 and discardedCount 120
		/// higher.
		/// </summary>
		void CompactBuffer() {
			int count;
			if(state==0&&textStart<rawStart) {
				InputBuffer.Remove(0, textStart);
				rawStart=textStart;
				discardedCount+=textStart;
			} else if(rawStart>0) {
				count=rawStart<InputBuffer.Length?rawStart:InputBuffer.Length;
				InputBuffer.Remove(0, count);
				discardedCount+=count;
			}
			if(rawStart>0) {
				tokenStart=tokenStart<rawStart?0:tokenStart-rawStart;
				tokenEnd=tokenEnd<rawStart?0:tokenEnd-rawStart;
				textStart=textStart<rawStart?0:textStart-rawStart;
				textEnd=textEnd<rawStart?0:textEnd-rawStart;
				rawEnd=rawEnd<rawStart?0:rawEnd-rawStart;
				position=position<rawStart?0:position-rawStart;
				elementStart=elementStart<rawStart?0:elementStart-rawStart;
				entityStart=entityStart<rawStart?0:entityStart-rawStart;
				entityEnd=entityEnd<rawStart?0:entityEnd-rawStart;
				// An open element's content start moves with the buffer, so preserved whitespace
				// can still be read when the element ends.
				if(preserveWhitespace&&buildDom&&CurrentNode!=null&&CurrentNode.ContentEnd==0&&CurrentNode.ContentStart>=rawStart)
					CurrentNode.ContentStart-=rawStart;
				rawStart=0;
			}
		}
		/// <summary>
		/// Splits at the first colon after index 0 and resolves the prefix through the namespace
		/// scope.
		/// </summary>
		QualifiedName QualifyAttributeName(string name) {
			string localName=name;
			string uri="";
			string prefix="";
			int colon=name.IndexOf(':');
			if(colon>0) {
				prefix=PacketUtil.SubstringRange(name, 0, colon);
				if(prefix.Equals("xml")) {
					uri="http://www.w3.org/XML/1998/namespace";
				}
				localName=PacketUtil.Tail(name, colon+1);
			}
			uri=LookupAttributeNamespace(prefix);
			return new QualifiedName(prefix, localName, uri, name);
		}
		/// <summary>
		/// Scans up to end, then raises any exception the base recorded when checkPendingException
		/// is on.
		/// </summary>
		void Process(int end) {
			Scan(end);
			if(checkPendingException)
				this.ThrowPendingException();
		}
		/// <summary>
		/// Runs the state machine over the characters from position to end. Each state handles one
		/// character and may read more in its own loop. Any state can stop when input runs out and
		/// resume on the next append, because all progress is kept in fields.
		/// </summary>
		void Scan(int end) {
			string resolved;
			while(true) {
				if(position==end)
					return;
				// Each case sees ch as the character just read, with position already past it.
				char ch=InputBuffer[position++];
				switch(state) {
					default:
						break;
					// State 8 first skips whitespace after markup. When it reaches '<', or any
					// other character while whitespace is not preserved, it reports the skipped
					// run as whitespace.
					case (8):
					case (0):
						if(state==8) {
							while((charClasses[ch]&1)!=0) {
								if(position==end)
									return;
								ch=InputBuffer[position++];
							}
							if(ch=='<'||!preserveWhitespace) {
								rawEnd=position-1;
								textEnd=position-1;
								tokenStart=position-1;
								FlushText(1);
							}
							state=0;
						}
						while(true) {
							// An '&' ends the text before it and starts an entity in state 14;
							// with treatEntityAsText it stays plain text.
							if(ch=='&') {
								if(!treatEntityAsText) {
									textEnd=position-1;
									entityStart=position;
									state=14;
									break;
								}
							} else if(ch=='<') {
								// A '<' ends the text, which is reported with trailing whitespace
								// split off, and starts a tag with a freshly created attribute
								// list.
								rawEnd=position-1;
								textEnd=position-1;
								tokenStart=position;
								FlushText(2);
								state=2;
								markupFound=true;
								if(!streamAttributes)
									Attributes=new ObjectList();
								break;
							} else if(ch=='\n') {
								if(splitTextOnNewline) {
									rawEnd=position;
									textEnd=position;
									FlushText(3);
								}
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// State 14 reads an entity name in text. Name characters and '#' continue it,
					// and the first other character ends it; the text before '&' is flushed, then
					// the resolved entity is reported.
					case (14):
						while(true) {
							if((charClasses[ch]&4)!=0||ch=='#') {
								if(position==end)
									return;
								ch=InputBuffer[position++];
								continue;
							}
							rawEnd=position;
							entityEnd=position-1;
							FlushText(0);
							resolved=this.ResolveEntity(ch);
							textEnd=position;
							EmitEntityText(resolved);
							state=0;
							// A terminator other than ';' is not part of the entity, so position
							// and textStart step back and state 0 reads it again. In "&amp " the
							// space is read again as text.
							if(ch!=';') {
								textStart--;
								position--;
							}
							break;
						}
						break;
					// State 15 handles an entity in an unquoted attribute value. The raw value
					// before it and the resolved entity are added to attributeValue, and the token
					// span is emptied so that raw text is not added twice.
					case (15):
						while(true) {
							if((charClasses[ch]&4)!=0||ch=='#') {
								if(position==end)
									return;
								ch=InputBuffer[position++];
								continue;
							}
							rawEnd=position;
							entityEnd=position-1;
							resolved=this.ResolveEntity(ch);
							if(tokenEnd>tokenStart) {
								attributeValue.Append(GetBufferRange(tokenStart, tokenEnd));
							}
							attributeValue.Append(resolved);
							tokenStart=tokenEnd=entityEnd;
							state=7;
							// After ';', the next raw slice starts just past it; any other
							// terminator is read again in state 7 and begins that slice.
							if(ch!=';')
								position--;
							else
								tokenStart=position;
							break;
						}
						break;
					// Same as state 15 for a single-quoted value, returning to state 11.
					case (16):
						while(true) {
							if((charClasses[ch]&4)!=0||ch=='#') {
								if(position==end)
									return;
								ch=InputBuffer[position++];
								continue;
							}
							rawEnd=position;
							entityEnd=position-1;
							resolved=this.ResolveEntity(ch);
							attributeValue.Append(GetBufferRange(tokenStart, tokenEnd));
							attributeValue.Append(resolved);
							tokenStart=tokenEnd=entityEnd;
							state=11;
							if(ch!=';')
								position--;
							else
								tokenStart=position;
							break;
						}
						break;
					// Same as state 15 for a double-quoted value, returning to state 12.
					case (17):
						while(true) {
							if((charClasses[ch]&4)!=0||ch=='#') {
								if(position==end)
									return;
								ch=InputBuffer[position++];
								continue;
							}
							rawEnd=position;
							entityEnd=position-1;
							resolved=this.ResolveEntity(ch);
							attributeValue.Append(GetBufferRange(tokenStart, tokenEnd));
							attributeValue.Append(resolved);
							tokenStart=tokenEnd=entityEnd;
							state=12;
							if(ch!=';')
								position--;
							else
								tokenStart=position;
							break;
						}
						break;
					// State 21 reads a "<?" construct up to "?>"; the token covers the text
					// between them.
					case (21):
						while(true) {
							if(ch=='>'&&InputBuffer[position-2]=='?') {
								rawEnd=position;
								tokenEnd=position-2;
								this.EmitXmlDeclaration();
								state=8;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// After "<!-", a second '-' starts the comment body; anything else is read as
					// a directive.
					case (19):
						if(ch=='-') {
							tokenStart=position;
							state=20;
						} else
							state=23;
						break;
					// State 20 is the comment body; a '-' may begin the closing "--".
					case (20):
						while(true) {
							if(ch=='-') {
								state=30;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// A second '-' moves to state 31; a single '-' belongs to the body.
					case (30):
						if(ch=='-')
							state=31;
						else
							state=20;
						break;
					// After "--", only '>' is accepted, except with htmlComments. There, another
					// '-' returns to state 19, and whitespace right after "--" reports the comment
					// while staying in this state.
					case (31):
						if(htmlComments) {
							if(ch=='-') {
								state=19;
								break;
							}
							if(char.IsWhiteSpace(ch)) {
								if(InputBuffer[position-3]=='-'&&InputBuffer[position-2]=='-') {
									rawEnd=position;
									tokenEnd=position-3;
									EmitComment();
								}
								break;
							}
						}
						// The token ends before "-->", three characters back.
						if(ch!='>')
							throw new ErrorCodeException(204, "Invalid XML: extra characters in comment declaration.");
						rawEnd=position;
						tokenEnd=position-3;
						EmitComment();
						textStart=position;
						state=8;
						break;
					// State 25 reads a section keyword after "<![". A '[' starts the content, and
					// "]>" before any '[' ends the section.
					case (25):
						while(true) {
							if(ch=='[') {
								state=24;
								textStart=position;
								tokenEnd=position-1;
								break;
							}
							if(ch=='>'&&InputBuffer[position-2]==']') {
								rawEnd=position;
								tokenEnd=position-2;
								EmitSection();
								state=0;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// The content ends only at "]]>", so a single ']' or "]>" inside it is kept.
					case (24):
						while(true) {
							if(ch=='>'&&InputBuffer[position-2]==']'&&InputBuffer[position-3]==']') {
								rawEnd=position;
								textEnd=position-3;
								EmitSection();
								state=0;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// State 22 follows "<!": '[' starts a section, '-' a comment, '>' ends an
					// empty "<!>", and anything else starts a directive.
					case (22):
						switch(ch) {
							default:
								state=23;
								break;
							case ('['):
								tokenStart=position;
								state=25;
								break;
							case ('-'):
								state=19;
								break;
							case ('>'):
								textStart=position;
								state=8;
								break;
						}
						break;
					// State 23 reads a directive up to '>'. Brackets and quotes switch to states
					// 28, 26 and 27, which skip to the closing character, so a '>' inside them
					// does not end the directive.
					case (23):
						while(state==23) {
							switch(ch) {
								default:
									if(position==end)
										return;
									ch=InputBuffer[position++];
									break;
								case ('>'):
									rawEnd=position;
									tokenEnd=position-1;
									EmitDirective();
									state=8;
									break;
								case ('['):
									state=28;
									break;
								case ('"'):
									state=27;
									break;
								case ('\''):
									state=26;
									break;
							}
						}
						break;
					case (28):
						while(state==28) {
							if(ch==']')
								state=23;
							else {
								if(position==end)
									return;
								ch=InputBuffer[position++];
							}
						}
						break;
					case (26):
						while(state==26) {
							if(ch=='\'')
								state=23;
							else {
								if(position==end)
									return;
								ch=InputBuffer[position++];
							}
						}
						break;
					case (27):
						while(state==27) {
							if(ch=='"')
								state=23;
							else {
								if(position==end)
									return;
								ch=InputBuffer[position++];
							}
						}
						break;
					// State 2 follows '<'. A character that cannot start a name and is not '/',
					// '?' or '!' turns the '<' into ordinary text and is read again in state 0;
					// when not lenient and validateLessThan is on, 204 is thrown instead. State 1
					// then reads the rest of the name.
					case (2):
					case (1):
						if(state==2) {
							elementStart=position-2;
							if(!((charClasses[ch]&2)!=0||ch=='/'||ch=='?'||ch=='!')) {
								textStart=position-2;
								state=0;
								position--;
								if(!IsLenient()&&validateLessThan&&InputBuffer[position-1]=='<') {
									throw new ErrorCodeException(204, "Unescaped character < in the XML");
								}
								break;
							}
							state=1;
						}
						// '/', '?' and '!' are not name characters, so this loop stops at once on
						// them.
						while((charClasses[ch]&4)!=0) {
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						rawEnd=position;
						if(ch=='!') {
							tokenStart=position;
							FlushText(0);
							state=22;
							break;
						}
						if(ch=='?') {
							tokenStart=position;
							FlushText(0);
							state=21;
							break;
						}
						// Only a '/' directly after '<' starts an end tag.
						if(ch=='/'&&InputBuffer[position-2]=='<') {
							state=13;
							tokenStart=position;
							break;
						}
						// Inside SCRIPT, other tags are taken as text, so the scan steps back into
						// state 0.
						if(inScript) {
							textStart--;
							state=0;
							position--;
							break;
						}
						tokenEnd=position-1;
						this.EndElementName();
						// For "<a/>", the name loop stops at '/', so this branch is not taken;
						// state 3 then receives '>' and sees the '/' before it.
						if(ch=='>') {
							textStart=position;
							if(InputBuffer[position-2]=='/')
								EmitEmptyElement();
							else
								EmitStartElement(false);
							state=8;
						} else {
							state=3;
						}
						break;
					// State 3 sits between attributes and skips whitespace and '/'. A '>' closes
					// the tag, as an empty element when '/' precedes it, and any other character
					// starts an attribute name.
					case (3):
						while((charClasses[ch]&1)!=0||ch=='/') {
							textStart=position;
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						if(ch=='>') {
							rawEnd=position;
							textStart=position;
							if(InputBuffer[position-2]=='/')
								EmitEmptyElement();
							else
								EmitStartElement(false);
							state=8;
						} else {
							if(!IsLenient()&&(charClasses[ch]&2)==0)
								throw new ErrorCodeException(204, "Invalid character "+ch+" used as the Attribute Name");
							tokenStart=position-1;
							state=4;
						}
						break;
					// States 13 and 29 read an end tag name, then wait for the first
					// non-whitespace character. A "</" followed by a character that cannot start a
					// name is read again as text.
					case (13):
					case (29):
						if(state==13) {
							if(InputBuffer[position-2]=='/'&&((charClasses[ch]&2)==0)) {
								textStart--;
								state=0;
								position--;
								break;
							}
							while((charClasses[ch]&4)!=0) {
								if(position==end)
									return;
								ch=InputBuffer[position++];
							}
							state=29;
							tokenEnd=position-1;
						}
						if((charClasses[ch]&1)==0) {
							rawEnd=position;
							EmitEndElement(false);
							// A character other than '>' after the name leads to state 18, which
							// throws in strict mode and otherwise skips to '>'.
							state=ch!='>'?18:8;
						}
						break;
					case (18):
						if(strictMode)
							throw new ErrorCodeException(204, "Invalid XML markup.");
						else if(ch=='>')
							state=0;
						break;
					// State 4 reads an attribute name. Whitespace leads to state 5 and '=' to
					// state 6, while '>' or '/' ends an attribute without a value. For "<input
					// checked>", checked gets an empty value because the token span is empty.
					case (4):
						while(true) {
							bool isSpace=(charClasses[ch]&1)!=0;
							bool isClose=ch=='>';
							bool isEquals=ch=='=';
							bool isSlash=ch=='/';
							if(isSpace||isClose||isEquals||isSlash) {
								tokenEnd=position-1;
								this.EndAttributeName();
								if(isSpace) {
									state=5;
									tokenStart=position;
								} else if(isEquals)
									state=6;
								else {
									tokenEnd=position-1;
									this.EndAttribute();
									if(isClose) {
										textStart=position;
										if(InputBuffer[position-2]=='/')
											EmitEmptyElement();
										else
											EmitStartElement(false);
										state=8;
									} else {
										state=5;
									}
								}
								break;
							}
							if(!IsLenient()&&((charClasses[ch]&4)==0))
								throw new ErrorCodeException(204, "Invalid character "+ch+" used as the Attribute Name");
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// State 5 follows a name and whitespace. '=' leads to the value and '>' ends
					// the tag; any other character ends the valueless attribute and starts the
					// next name.
					case (5):
						while((charClasses[ch]&1)!=0) {
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						tokenStart=position-1;
						switch(ch) {
							case ('>'):
								rawEnd=position;
								tokenEnd=position-1;
								this.EndAttribute();
								if(InputBuffer[position-2]=='/')
									EmitEmptyElement();
								else
									EmitStartElement(false);
								state=8;
								break;
							case ('='):
								state=6;
								break;
							default:
								tokenEnd=position-1;
								this.EndAttribute();
								tokenStart=position-1;
								state=4;
								break;
						}
						break;
					// State 6 follows '='. A quote opens a quoted value, '&' starts an unquoted
					// value with an entity, and '>' ends the tag with an empty value unless strict
					// mode throws. Anything else starts an unquoted value.
					case (6):
						while((charClasses[ch]&1)!=0) {
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						switch(ch) {
							case ('>'):
								if(strictMode)
									throw new ErrorCodeException(204, "Invalid XML markup.");
								rawEnd=position;
								tokenEnd=position-1;
								this.EndAttribute();
								if(InputBuffer[position-2]=='/')
									EmitEmptyElement();
								else
									EmitStartElement(false);
								state=8;
								break;
							case ('\''):
								state=11;
								tokenStart=position;
								break;
							case ('"'):
								state=12;
								tokenStart=position;
								break;
							case ('&'):
								state=15;
								entityStart=position;
								hasEntityValue=true;
								attributeValue.SetLength(0);
								break;
							default:
								tokenStart=position-1;
								state=7;
								break;
						}
						break;
					// State 7 reads an unquoted value up to whitespace or '>'.
					case (7):
						while(true) {
							bool isClose=ch=='>';
							if(ch=='&') {
								if(!hasEntityValue) {
									hasEntityValue=true;
									attributeValue.SetLength(0);
								}
								tokenEnd=position-1;
								state=15;
								entityStart=position;
								break;
							}
							if((charClasses[ch]&1)!=0||isClose) {
								tokenEnd=position-1;
								// A '/' before '>' is left out of the value: "<a b=c/>" gives b
								// the value "c" and produces an empty element.
								bool selfClosing=InputBuffer[position-2]=='/';
								if(isClose&&selfClosing)
									tokenEnd=position-2;
								rawEnd=position;
								this.EndAttribute();
								if(isClose) {
									textStart=position;
									if(selfClosing)
										EmitEmptyElement();
									else
										EmitStartElement(false);
									state=8;
								} else {
									state=3;
								}
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// States 11 and 12 read a value up to its closing quote; with
					// treatEntityAsText, '&' stays literal.
					case (11):
						while(true) {
							if(ch=='&'&&!treatEntityAsText) {
								if(!hasEntityValue) {
									hasEntityValue=true;
									attributeValue.SetLength(0);
								}
								tokenEnd=position-1;
								entityStart=position;
								state=16;
								break;
							}
							if(ch=='\'') {
								tokenEnd=position-1;
								this.EndAttribute();
								state=3;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
					// Same as state 11, closed by a double quote.
					case (12):
						while(true) {
							if(ch=='&'&&!treatEntityAsText) {
								if(!hasEntityValue) {
									hasEntityValue=true;
									attributeValue.SetLength(0);
								}
								tokenEnd=position-1;
								entityStart=position;
								state=17;
								break;
							}
							if(ch=='"') {
								tokenEnd=position-1;
								this.EndAttribute();
								state=3;
								break;
							}
							if(position==end)
								return;
							ch=InputBuffer[position++];
						}
						break;
				}
			}
		}
		/// <summary>
		/// Copies the shared table once, so later changes touch only this instance.
		/// </summary>
		void EnsureOwnCharClasses() {
			if(charClasses==CharClassTable) {
				charClasses=new byte[CharClassTable.Length];
				SystemClock.CopyArray(CharClassTable, 0, charClasses, 0, CharClassTable.Length);
			}
		}
		/// <summary>
		/// Events reach the sink only when the constructor received an IDocumentSink.
		/// </summary>
		public void NotifyText(string text) {
			if(sink!=null)
				sink.OnText(text);
		}
		public void NotifyNamespace(string prefix, string uri) {
			if(sink!=null)
				sink.OnNamespaceDeclared(prefix, uri);
		}
		public void NotifyNamespaceEnd(string uri) {
			if(sink!=null)
				sink.OnNamespaceEnd(uri);
		}
		public void NotifyWhitespace(string text) {
			if(sink!=null)
				sink.OnWhitespace(text);
		}
		/// <summary>
		/// The sink receives the current expansion in a one-element array and may overwrite it;
		/// whatever it leaves there replaces value.
		/// </summary>
		public void ExpandCustomEntity(string name, CharBuffer value) {
			if(sink!=null) {
				string[] expansion=new string[1] {value.GetText()};
				sink.OnEvalEntity(name, expansion);
				value.SetLength(0);
				value.Append(expansion[0]);
			}
		}
		public void NotifyStartElement(string namespaceUri, string localName, string qualifiedName, bool empty) {
			if(sink!=null)
				sink.OnStartElement(namespaceUri, localName, qualifiedName, empty);
		}
		public void NotifyEndElement(string namespaceUri, string localName, string qualifiedName, bool empty) {
			if(sink!=null)
				sink.OnEndElement(namespaceUri, localName, qualifiedName, empty);
		}
		public void NotifyAttribute(string name, string value) {
		}
		public void NotifyXmlDeclaration(string text) {
			if(sink!=null)
				sink.OnXmlDeclaration(text);
		}
		public void NotifyComment(string text) {
			if(sink!=null)
				sink.OnComment(text);
		}
		public void NotifyCData(string keyword, string text) {
			if(sink!=null)
				sink.OnCData(keyword, text);
		}
		public void NotifyDirective(string text) {
			if(sink!=null)
				sink.OnDirective(text);
		}
		/// <summary>
		/// Lookups of unknown prefixes report here instead of throwing when their ignore flag is
		/// set.
		/// </summary>
		public override void OnError(int code, string message) {
			if(sink!=null)
				sink.OnError(code, message);
		}
	}
}
