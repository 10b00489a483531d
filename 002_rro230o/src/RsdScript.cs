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
		internal static List<string> Tables(XR connection) {
			List<string> tables = new List<string>();
			string location = connection.jM();
			if (!YW.Lv(location) && Directory.Exists(location))
				foreach (string file in Directory.GetFiles(location, "*.rsd")) tables.Add(Path.GetFileNameWithoutExtension(file));
			tables.Sort(StringComparer.OrdinalIgnoreCase);
			return tables;
		}

		/// <summary>The schema file of a table, or null when Location has none.</summary>
		internal static string File(XR connection, string table) {
			foreach (string name in Tables(connection))
				if (YW.sy(name, table)) return Path.Combine(connection.jM(), name + ".rsd");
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
					int type = TVU.yS(Attribute(attr, "xs:type"));
					int[] sizes = TVU.E(null, type, Attribute(attr, "columnsize"), Attribute(attr, "precision"), Attribute(attr, "scale"), YW.sh(Attribute(attr, "key"), false));
					ColumnInfo column = new ColumnInfo(Attribute(attr, "name"), type, sizes[0], sizes[1], sizes[2], YW.sh(Attribute(attr, "key"), false));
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
		internal static List<pWg> Run(XR connection, string path, QueryInfo query) {
			Output output = new Output();
			pCS context = new pCS(new pWg(), null);
			context.cS("connection", connection);
			context.cS("query", query);
			context.cS("schemafile", path);
			pWg input = new pWg();
			input.cD("filelocation", Path.GetDirectoryName(Path.GetFullPath(path)));
			XmlElement root = Load(path).DocumentElement;
			foreach (XmlNode node in root.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element == null || element.NamespaceURI != Api) continue;
				if (element.LocalName == "set") Set(element, input, null);
				else if (element.LocalName == "script" && YW.sy(Attribute(element, "method"), "GET")) Block(element, context, input, output);
			}
			connection.Messages.AddRange(context.Messages);
			return output.Rows;
		}

		private sealed class Output {
			internal readonly List<pWg> Rows = new List<pWg>();
		}

		/// <summary>Runs a script block; a call's body runs with its api:set lines already applied to the call's input.</summary>
		private static void Block(XmlElement body, pCS context, pWg input, Output output, bool setsApplied = false) {
			foreach (XmlNode node in body.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element == null || element.NamespaceURI != Api) continue;
				switch (element.LocalName) {
				case "set": if (!setsApplied) Set(element, input, context.Uz()); break;
				case "push": output.Rows.Add(context.Uz().Copy()); break;
				case "call": Call(element, context, input.Copy(), output); break;
				}
			}
		}

		/// <summary>Runs the op an api:call names; its body runs for each row the op emits.</summary>
		private static void Call(XmlElement call, pCS context, pWg input, Output output) {
			Type type = TbV.OpType(Attribute(call, "op"));
			foreach (XmlNode node in call.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element != null && element.NamespaceURI == Api && element.LocalName == "set") Set(element, input, context.Uz());
			}
			Rows rows = new Rows(call, input, output);
			rows.Context = context.Child(input, rows);
			((jV)Activator.CreateInstance(type)).xh(rows.Context);
		}

		private sealed class Rows : SY {
			private readonly XmlElement call;
			private readonly pWg input;
			private readonly Output output;
			internal pCS Context;

			internal Rows(XmlElement call, pWg input, Output output) {
				this.call = call;
				this.input = input;
				this.output = output;
			}

			public void bl(pWg row) { Block(call, Context, input.Copy(), output, true); }
		}

		/// <summary>api:set: an input attribute, its value with [name] standing for a field of the current row or an input, and \\, \[ and \] for themselves.</summary>
		private static void Set(XmlElement set, pWg input, pWg row) {
			string value = Attribute(set, "value") ?? set.InnerText;
			StringBuilder text = new StringBuilder();
			for (int index = 0; index < value.Length; index++) {
				char each = value[index];
				if (each == '\\' && index + 1 < value.Length) text.Append(value[++index]);
				else if (each == '[' && value.IndexOf(']', index) > index) {
					int end = value.IndexOf(']', index);
					string name = value.Substring(index + 1, end - index - 1);
					text.Append((row == null ? null : row.Ua(name)) ?? input.Ua(name) ?? "");
					index = end;
				} else text.Append(each);
			}
			input.cD(Attribute(set, "attr"), text.ToString());
		}
	}
}
