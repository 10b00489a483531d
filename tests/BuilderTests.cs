using System;
using System.ComponentModel;
using System.Data.CData.RSS;
using System.Linq;
using Xunit;

public class BuilderTests
{
	[Fact]
	public void ParsesTypedPropertiesAndRoundTrips()
	{
		var b = new RSSConnectionStringBuilder("URI=http://x/feed.xml;Format=ATOM;Max Rows=5;Timeout=30;Proxy Auto Detect=false;Location='C:\\a;b'");
		Assert.Equal("http://x/feed.xml", b.URI);
		Assert.Equal("ATOM", b.Format);
		Assert.Equal(5, b.MaxRows);
		Assert.Equal(30, b.Timeout);
		Assert.False(b.ProxyAutoDetect);
		Assert.Equal("C:\\a;b", b.Location);
		var copy = new RSSConnectionStringBuilder(b.ConnectionString);
		Assert.Equal(b.ConnectionString, copy.ConnectionString);
		Assert.Equal("C:\\a;b", copy.Location);
		Assert.Equal(5, copy.MaxRows);
		Assert.Equal("", new RSSConnectionStringBuilder("Location=''").Location);
		Assert.Equal("%APPDATA%\\CData\\RSS Data Provider\\Schema", new RSSConnectionStringBuilder("Location=").Location);
	}

	[Fact]
	public void EveryTypedPropertyHasItsDefaultAndCanBeSet()
	{
		var b = new RSSConnectionStringBuilder();
		var props = typeof(RSSConnectionStringBuilder).GetProperties().Where(p => p.GetCustomAttributes(typeof(DisplayNameAttribute), false).Length > 0).ToList();
		Assert.Equal(48, props.Count);
		Assert.Equal(48, b.Keys.Count);
		foreach (var p in props)
		{
			var def = ((DefaultValueAttribute)p.GetCustomAttributes(typeof(DefaultValueAttribute), false)[0]).Value;
			Assert.Equal(def, p.GetValue(b));
			object v = p.PropertyType == typeof(int) ? (object)7 : p.PropertyType == typeof(bool) ? (object)!(bool)def : "v-" + p.Name;
			p.SetValue(b, v);
			Assert.Equal(v, p.GetValue(b));
			Assert.Equal(v, b[p.Name]);
		}
	}

	[Fact]
	public void IndexerAcceptsSpacedCompactAnyCaseAndRejectsUnknown()
	{
		var b = new RSSConnectionStringBuilder();
		b["proxy server"] = "p1";
		Assert.Equal("p1", b.ProxyServer);
		b["PROXYSERVER"] = "p2";
		Assert.Equal("p2", b["Proxy Server"]);
		b["Proxy Port"] = "8080";
		Assert.Equal(8080, b.ProxyPort);
		Assert.True(b.ContainsKey("ProxyServer"));
		Assert.Contains("proxy server=p2", b.ConnectionString);
		var e = Assert.Throws<ArgumentException>(() => b["NoSuchKey"] = "x");
		Assert.Equal("Keyword not supported: 'NoSuchKey'", e.Message);
		Assert.Throws<ArgumentException>(() => new RSSConnectionStringBuilder("URI=a;Bogus=1"));
	}

	[Fact]
	public void RemoveAndClearRestoreDefaults()
	{
		var b = new RSSConnectionStringBuilder("Auth Scheme=Basic;Timeout=5;user=bob");
		Assert.True(b.Remove("Auth Scheme"));
		Assert.Equal("None", b.AuthScheme);
		Assert.False(b.Remove("Auth Scheme"));
		b.Clear();
		Assert.Equal(60, b.Timeout);
		Assert.Null(b["user"]);
		b = new RSSConnectionStringBuilder("URI=u;Timeout=5");
		b.ConnectionString = "URI=v";
		Assert.Equal("uri=v", b.ConnectionString);
		b.ConnectionString = "";
		Assert.Equal("", b.ConnectionString);
	}

	[Fact]
	public void UndocumentedAndPersistKeysAreKept()
	{
		var b = new RSSConnectionStringBuilder("URI=u;User=bob;Password=secret");
		Assert.Equal("bob", b["user"]);
		Assert.Equal("secret", b["PASSWORD"]);
		Assert.Null(b["ignorecontenttype"]);
		Assert.True(b.TryGetValue("_persist_other", out _));
		Assert.True(b.TryGetValue("_persist_other", out _));
		string cs = b.ConnectionString;
		Assert.Contains("password=secret", cs);
		Assert.Contains("user=bob", cs);
	}

	[Fact]
	public void PlatformKeywordSelectsTheReducedManager()
	{
		// Another platform than "ado" knows only the ten properties of its reduced manager.
		Assert.Throws<ArgumentException>(() => new RSSConnectionStringBuilder("CDataApp=Lite;URI=u;Location=x"));
		var lite = new RSSConnectionStringBuilder("URI=u;CDataApp=Lite");
		Assert.Equal(10, lite.Keys.Count);
		Assert.Equal("u", lite.URI);
		var ado = new RSSConnectionStringBuilder("URI=u;CDataApp=ado");
		Assert.Equal(48, ado.Keys.Count);
		Assert.Contains("cdataapp=ado", ado.ConnectionString);
	}

	[Fact]
	public void GridOffersCandidateValuesInDeclaredOrder()
	{
		var b = new RSSConnectionStringBuilder();
		var sorted = TypeDescriptor.GetConverter(typeof(RSSConnectionStringBuilder)).GetProperties(null, b, new Attribute[] { BrowsableAttribute.Yes })
			.Cast<PropertyDescriptor>().Select(p => p.Name).ToList();
		Assert.Equal(new[] { "ConnectionString", "AuthScheme", "AuthToken" }, sorted.Take(3));
		var auth = TypeDescriptor.GetProperties(typeof(RSSConnectionStringBuilder))["AuthScheme"];
		var context = new Context(auth);
		Assert.True(auth.Converter.GetStandardValuesSupported(context));
		Assert.Equal(new[] { "None", "Basic", "Digest", "NTLM", "Negotiate" }, auth.Converter.GetStandardValues(context).Cast<string>());
		var token = TypeDescriptor.GetProperties(typeof(RSSConnectionStringBuilder))["AuthToken"];
		Assert.False(auth.Converter.GetStandardValuesSupported(new Context(token)));
	}

	class Context : ITypeDescriptorContext
	{
		public Context(PropertyDescriptor p) { PropertyDescriptor = p; }
		public PropertyDescriptor PropertyDescriptor { get; }
		public IContainer Container => null;
		public object Instance => null;
		public void OnComponentChanged() { }
		public bool OnComponentChanging() => true;
		public object GetService(Type t) => null;
	}
}
