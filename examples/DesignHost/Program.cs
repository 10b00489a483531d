// DesignHost: does Visual Studio's part for the design-time classes: a design surface that runs their verbs, toolbox items and the editor dialog, printing what happened.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Data.CData.RSS;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Data.Framework.AdoDotNet;
using Microsoft.VisualStudio.Data.Services.SupportEntities;

static class Program
{
	static readonly HashSet<Form> handled = new HashSet<Form>();

	[STAThread]
	static int Main(string[] args)
	{
		// Visual Studio's designer assembly is signed; its stand-in is found here under the name DesignUtil asks for.
		string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.VSDesigner.dll");
		AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == "Microsoft.VSDesigner" ? Assembly.LoadFrom(standIn) : null;
		string shot = args.Length > 0 ? args[0] : "editor.png";

		var services = new ServiceContainer();
		services.AddService(typeof(INameCreationService), new NameCreation());
		var surface = new DesignSurface(services);
		surface.BeginLoad(typeof(Form));
		var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
		// Mono caches a component's attributes before its designer can filter them: drop that cache once the designer exists.
		((IComponentChangeService)host).ComponentAdded += (s, e) => TypeDescriptor.Refresh(e.Component);
		Console.WriteLine("design surface loaded: " + host.RootComponent.Site.Name);

		// The connection toolbox item: the editor opens with a saved connection loaded, its grid filled; OK sets the connection string.
		OnDialog(editor => {
			Console.WriteLine("editor: " + editor.Text + ", grid rows: " + GridRows(editor));
			var saved = Find<ComboBox>(editor);
			Console.WriteLine("saved connections: " + string.Join(", ", saved.Items.Cast<ConnectionInfo>().Select(c => c.ConnectionName)));
			saved.SelectedIndex = 1;
			Button(editor, "Load").PerformClick();
			Console.WriteLine("Load: " + ((RSSConnectionStringEditor)editor).ConnectionStringBuilder);
			editor.Refresh();
			Application.DoEvents();
			using (var bitmap = new Bitmap(editor.Width, editor.Height)) {
				using (var graphics = Graphics.FromImage(bitmap))
					graphics.CopyFromScreen(editor.Location, Point.Empty, editor.Size);
				bitmap.Save(shot);
			}
			Console.WriteLine("screenshot: " + Path.GetFullPath(shot));
			Button(editor, "OK").PerformClick();
		});
		var connection = (RSSConnection)ToolboxItemOf(typeof(RSSConnection)).CreateComponents(host, new Hashtable())[0];
		Console.WriteLine("connection toolbox item: " + connection.Site.Name + " = " + connection.ConnectionString);

		// The adapter toolbox item: an adapter with four hidden commands, then the wizard.
		OnDialog(wizard => { Console.WriteLine("  " + Find<Label>(wizard).Text); wizard.Close(); });
		IComponent[] created = ToolboxItemOf(typeof(RSSDataAdapter)).CreateComponents(host);
		Console.WriteLine("adapter toolbox item: " + string.Join(", ", created.Select(c => c.Site.Name + (TypeDescriptor.GetAttributes(c).Contains(DesignTimeVisibleAttribute.No) ? " (hidden)" : ""))));
		var adapter = (RSSDataAdapter)created[0];

		// The connection designer's verb: Test Connection on a good and a bad URI, Cancel keeps the string, OK sets the edited one.
		OnDialog(editor => {
			var builder = ((RSSConnectionStringEditor)editor).ConnectionStringBuilder;
			TestConnection(editor);
			builder.URI = "tests/data/missing.xml";
			TestConnection(editor);
			Button(editor, "Cancel").PerformClick();
		});
		RunVerb(host, connection, "Connection String...");
		Console.WriteLine("  after Cancel: " + connection.ConnectionString);
		OnDialog(editor => { ((RSSConnectionStringEditor)editor).ConnectionStringBuilder.MaxRows = 1; Button(editor, "OK").PerformClick(); });
		RunVerb(host, connection, "Connection String...");
		Console.WriteLine("  after OK: " + connection.ConnectionString);

		// The adapter and command designers' verbs open the dialogs DesignUtil loads by name.
		foreach (DesignerVerb verb in host.GetDesigner(adapter).Verbs) {
			OnDialog(dialog => { Console.WriteLine("  " + Find<Label>(dialog).Text); dialog.Close(); });
			RunVerb(host, adapter, verb.Text);
		}
		OnDialog(dialog => { Console.WriteLine("  " + Find<Label>(dialog).Text); dialog.Close(); });
		RunVerb(host, (IComponent)adapter.SelectCommand, "Preview Data...");

		// The designers keep commands, connections and adapters consistent on change and removal.
		adapter.SelectCommand.Connection = connection;
		host.Container.Remove(connection);
		Console.WriteLine("connection removed: select command's connection is " + (adapter.SelectCommand.Connection == null ? "null" : "kept"));
		var updateCommand = (IComponent)adapter.UpdateCommand;
		TypeDescriptor.GetProperties(adapter)["UpdateCommand"].SetValue(adapter, new RSSCommand());
		Console.WriteLine("update command replaced: old hidden command " + (updateCommand.Site == null ? "removed" : "kept"));
		host.Container.Remove((IComponent)adapter.DeleteCommand);
		Console.WriteLine("delete command removed: adapter's DeleteCommand is " + (adapter.DeleteCommand == null ? "null" : "kept"));

		// RSSConnectionSupport rewrites each statement through sys_sqlinfo before the host runs it.
		using (var feed = new RSSConnection("URI=tests/data/news.xml;Format=RSS")) {
			feed.Open();
			var support = new RSSConnectionSupport();
			support.Initialize(feed);
			string sql = "SELECT Title FROM \"Example News\" LIMIT 2; SELECT NAME, VALUE FROM sys_sqlinfo";
			Console.WriteLine("RSSConnectionSupport runs: " + sql);
			using (IVsDataReader reader = support.Execute(sql, DataCommandType.Text, null, 30)) {
				do {
					while (reader.Read())
						Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.ItemCount).Select(i => reader.GetName(i) + "=" + reader.GetItem(i))));
				} while (reader.NextResult());
			}
		}

		// The comparer compares two saved connections' properties key by key.
		var comparer = new RSSConnectionEquivalencyComparer();
		Func<string, IVsDataConnectionProperties> props = s => new AdoDotNetConnectionProperties(new RSSConnectionStringBuilder(s));
		Console.WriteLine("comparer: same feed with other key case " + comparer.Equals(props("URI=tests/data/news.xml;Format=RSS"), props("uri=TESTS/data/news.xml;format=rss"))
			+ ", other Max Rows " + comparer.Equals(props("URI=tests/data/news.xml"), props("URI=tests/data/news.xml;Max Rows=5")));
		surface.Dispose();
		return 0;
	}

	sealed class NameCreation : INameCreationService
	{
		public string CreateName(IContainer container, Type type)
		{
			int capitals = type.Name.TakeWhile(char.IsUpper).Count();
			string stem = type.Name.Substring(0, Math.Max(1, capitals - 1)).ToLowerInvariant() + type.Name.Substring(Math.Max(1, capitals - 1));
			int n = 1;
			while (container != null && container.Components[stem + n] != null) n++;
			return stem + n;
		}

		public bool IsValidName(string name) { return !string.IsNullOrEmpty(name); }

		public void ValidateName(string name) { if (!IsValidName(name)) throw new ArgumentException("A component needs a name."); }
	}

	static ToolboxItem ToolboxItemOf(Type component)
	{
		var attribute = (ToolboxItemAttribute)TypeDescriptor.GetAttributes(component)[typeof(ToolboxItemAttribute)];
		return (ToolboxItem)Activator.CreateInstance(attribute.ToolboxItemType);
	}

	static void RunVerb(IDesignerHost host, IComponent component, string text)
	{
		Console.WriteLine("verb " + text + " on " + component.Site.Name + ":");
		host.GetDesigner(component).Verbs.Cast<DesignerVerb>().Single(v => v.Text == text).Invoke();
	}

	static void TestConnection(Form editor)
	{
		OnDialog(box => {
			FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
			Console.WriteLine("  Test Connection: " + (text != null ? text.GetValue(box) : box.Text));
			box.Close();
		});
		Button(editor, "Test Connection").PerformClick();
	}

	/// <summary>Acts on the next modal dialog once it shows, as a user would.</summary>
	static void OnDialog(Action<Form> act)
	{
		var timer = new Timer { Interval = 200 };
		timer.Tick += (s, e) => {
			Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !handled.Contains(f));
			if (form == null) return;
			timer.Dispose();
			handled.Add(form);
			act(form);
		};
		timer.Start();
	}

	static T Find<T>(Control parent) where T : Control
	{
		return parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
	}

	static Button Button(Form form, string text) { return form.Controls.OfType<Button>().Single(b => b.Text == text); }

	static int GridRows(Form editor)
	{
		var grid = Find<PropertyGrid>(editor);
		return ((ICustomTypeDescriptor)grid.SelectedObject).GetProperties(new Attribute[] { BrowsableAttribute.Yes }).Count;
	}
}
