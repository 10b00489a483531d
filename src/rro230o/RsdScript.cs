// RsdScript: the tables that schema files (.rsd) in Location define: their api:info columns, and their
// GET script, whose api:set lines give the ops their input and whose api:call lines run the ops, api:push
// handing each row out; an api:call inside another runs for each of that call's rows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using EvdeFen.Sql;

namespace rro230o {
	static class RsdScript {
		private const string Api = "http://apiscript.com/ns?v1";

		/// <summary>The tables the schema files in Location define, named after their files.</summary>
		internal static List<string> Tables(FeedConnection connection) {
			List<string> tables = new List<string>();
			string location = connection.GetLocation();
			if (!EngineUtil.IsEmpty(location) && Directory.Exists(location))
				foreach (string file in Directory.GetFiles(location, "*.rsd")) tables.Add(Path.GetFileNameWithoutExtension(file));
			tables.Sort(StringComparer.OrdinalIgnoreCase);
			return tables;
		}

		/// <summary>The schema file of a table, or null when Location has none.</summary>
		internal static string File(FeedConnection connection, string table) {
			foreach (string name in Tables(connection))
				if (EngineUtil.EqualsIgnoreCase(name, table)) return Path.Combine(connection.GetLocation(), name + ".rsd");
			return null;
		}

		private static XmlDocument Load(string path) {
			XmlDocument document = new XmlDocument();
			document.Load(path);
			return document;
		}

		/// <summary>The columns the attr lines of api:info define.</summary>
		internal static ColumnInfo[] Columns(string path) {
			List<ColumnInfo> columns = new List<ColumnInfo>();
			foreach (XmlElement info in Load(path).DocumentElement.GetElementsByTagName("info", Api))
				foreach (XmlNode node in info.ChildNodes) {
					XmlElement attr = node as XmlElement;
					if (attr == null || attr.LocalName != "attr") continue;
					int type = DataTypes.GetCode(Attribute(attr, "xs:type"));
					int[] sizes = DataTypes.GetSizes(null, type, Attribute(attr, "columnsize"), Attribute(attr, "precision"), Attribute(attr, "scale"), EngineUtil.ParseBool(Attribute(attr, "key"), false));
					ColumnInfo column = new ColumnInfo(Attribute(attr, "name"), type, sizes[0], sizes[1], sizes[2], EngineUtil.ParseBool(Attribute(attr, "key"), false));
					foreach (XmlAttribute each in attr.Attributes) column.SetAttribute(each.Name, each.Value);
					columns.Add(column);
				}
			return columns.ToArray();
		}

		private static string Attribute(XmlElement element, string name) {
			XmlAttribute attribute = element.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		/// <summary>Runs the script's GET method and returns the rows it pushes.</summary>
		internal static List<AttributeItem> Run(FeedConnection connection, string path, QueryInfo query) {
			Output output = new Output();
			OperationContext context = new OperationContext(new AttributeItem(), null);
			context.SetVariable("connection", connection);
			context.SetVariable("query", query);
			context.SetVariable("schemafile", path);
			AttributeItem input = new AttributeItem();
			input.Set("filelocation", Path.GetDirectoryName(Path.GetFullPath(path)));
			XmlElement root = Load(path).DocumentElement;
			foreach (XmlNode node in root.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element == null || element.NamespaceURI != Api) continue;
				if (element.LocalName == "set") Set(element, input, null);
				else if (element.LocalName == "script" && EngineUtil.EqualsIgnoreCase(Attribute(element, "method"), "GET")) Block(element, context, input, output);
			}
			connection.Messages.AddRange(context.Messages);
			return output.Rows;
		}

		private sealed class Output {
			internal readonly List<AttributeItem> Rows = new List<AttributeItem>();
		}

		/// <summary>Runs a script block; a call's body runs with its api:set lines already applied to the call's input.</summary>
		private static void Block(XmlElement body, OperationContext context, AttributeItem input, Output output, bool setsApplied = false) {
			foreach (XmlNode node in body.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element == null || element.NamespaceURI != Api) continue;
				switch (element.LocalName) {
				case "set": if (!setsApplied) Set(element, input, context.GetOutput()); break;
				case "push": output.Rows.Add(context.GetOutput().Copy()); break;
				case "call": Call(element, context, input.Copy(), output); break;
				}
			}
		}

		/// <summary>Runs the op an api:call names; its body runs for each row the op emits.</summary>
		private static void Call(XmlElement call, OperationContext context, AttributeItem input, Output output) {
			Type type = FeedDataAccess.OpType(Attribute(call, "op"));
			foreach (XmlNode node in call.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element != null && element.NamespaceURI == Api && element.LocalName == "set") Set(element, input, context.GetOutput());
			}
			Rows rows = new Rows(call, input, output);
			rows.Context = context.Child(input, rows);
			((IOperation)Activator.CreateInstance(type)).Run(rows.Context);
		}

		private sealed class Rows : IRowReceiver {
			private readonly XmlElement call;
			private readonly AttributeItem input;
			private readonly Output output;
			internal OperationContext Context;

			internal Rows(XmlElement call, AttributeItem input, Output output) {
				this.call = call;
				this.input = input;
				this.output = output;
			}

			public void OnRow(AttributeItem row) { Block(call, Context, input.Copy(), output, true); }
		}

		/// <summary>api:set: an input attribute, its value with [name] standing for a field of the current row or an input, and \\, \[ and \] for themselves.</summary>
		private static void Set(XmlElement set, AttributeItem input, AttributeItem row) {
			string value = Attribute(set, "value") ?? set.InnerText;
			StringBuilder text = new StringBuilder();
			for (int index = 0; index < value.Length; index++) {
				char each = value[index];
				if (each == '\\' && index + 1 < value.Length) text.Append(value[++index]);
				else if (each == '[' && value.IndexOf(']', index) > index) {
					int end = value.IndexOf(']', index);
					string name = value.Substring(index + 1, end - index - 1);
					text.Append((row == null ? null : row.Get(name)) ?? input.Get(name) ?? "");
					index = end;
				} else text.Append(each);
			}
			input.Set(Attribute(set, "attr"), text.ToString());
		}
	}
}
