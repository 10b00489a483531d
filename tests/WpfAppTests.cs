// The WPF app's start: the BAML that App's StartupUri resolves to is in the app's built resources.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class WpfAppTests
{
	static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

	[Fact]
	public void StartupUriResolvesToABamlInTheBuiltResources()
	{
		string app = Path.Combine(Root, "MibeNia", "src", "App.xaml");
		string startup = (string)XDocument.Load(app).Root.Attribute("StartupUri");
		string obj = Path.Combine(Root, "MibeNia", "obj", "Debug", "net8.0-windows");
		// WPF resolves a relative StartupUri against App's markup base: the folder of App's own BAML
		// when App.g.cs loads it, else the resources' root.
		string baseFolder = Regex.Match(File.ReadAllText(Path.Combine(obj, "src", "App.g.cs")), @"LoadComponent\(this, new System\.Uri\(""/MibeNia;component/(.*/)?[^/""]*""").Groups[1].Value;
		string baml = (baseFolder + Path.ChangeExtension(startup, ".baml")).ToLowerInvariant();
		using (var reader = new ResourceReader(Path.Combine(obj, "MibeNia.g.resources")))
		{
			var keys = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
			Assert.Contains(baml, keys);
		}
	}
}
