// DOM node built by XmlTextParser, with the simple path steps it resolves: name, prefix:name, *, name[n], . and ..
namespace App.Cryptography {
	sealed class ElementNode {
		readonly ElementNode parent;
		public readonly QualifiedName Name;
		public readonly ObjectList Children = new ObjectList();
		internal string Text = ""; // text content, CDATA included
		internal readonly int Start; // offset of the start tag's '<'
		internal int ContentStart; // content start, after the start tag
		internal int ContentEnd; // content end, the end tag's '<'
		internal int End; // offset after the end tag
		internal ObjectList Attributes; // attributes (AttributeInfo)
		internal ObjectList Namespaces; // namespace declarations (NamespaceDeclaration)
		public ElementNode(ElementNode parent, QualifiedName name, ObjectList attributes, ObjectList namespaces, int start, int contentStart) {
			this.parent = parent;
			Name = name;
			Attributes = attributes;
			Namespaces = namespaces;
			Start = start;
			ContentStart = contentStart;
		}
		internal ElementNode GetParent() {
			return parent;
		}
		internal void AddChild(ElementNode child) {
			Children.Add(child);
		}
		internal string GetText() {
			return Text;
		}
		internal void SetText(string text) {
			Text = text;
		}
		/// <summary>
		/// Follows the remaining steps from this node. On an absolute path the first step names
		/// this node itself (the root); every other step picks among the children. Null when a step
		/// matches nothing.
		/// </summary>
		internal ElementNode Resolve(PathTokenizer steps, bool absolute) {
			ElementNode node = this;
			bool first = absolute;
			while (node != null && steps.HasMoreTokens()) {
				string step = steps.Next();
				if (step == ".")
					continue;
				if (step == "..")
					node = node.parent;
				else
					node = Pick(first ? new ObjectList { node } : node.Children, step);
				first = false;
			}
			return node;
		}
		/// <summary>The n-th (from 1, default 1) of the nodes whose name matches the step.</summary>
		static ElementNode Pick(ObjectList nodes, string step) {
			int index = 1;
			int bracket = step.IndexOf('[');
			if (bracket > 0 && step.EndsWith("]", System.StringComparison.Ordinal)) {
				if (!int.TryParse(step.Substring(bracket + 1, step.Length - bracket - 2), out index))
					return null;
				step = step.Substring(0, bracket);
			}
			foreach (ElementNode node in nodes) {
				if (node.Matches(step) && --index == 0)
					return node;
			}
			return null;
		}
		/// <summary>A step matches the name as written, or the local name when the step has no prefix.</summary>
		bool Matches(string step) {
			return step == "*" || step == Name.FullName || (step.IndexOf(':') < 0 && step == Name.LocalName);
		}
		/// <summary>Absolute path of this node; a step gets its [n] only when same-named siblings exist.</summary>
		internal string GetPath() {
			if (parent == null)
				return "/" + Name.FullName;
			int index = 0, count = 0;
			foreach (ElementNode sibling in parent.Children) {
				if (sibling.Name.FullName != Name.FullName)
					continue;
				++count;
				if (sibling == this)
					index = count;
			}
			return parent.GetPath() + "/" + Name.FullName + (count > 1 ? "[" + index + "]" : "");
		}
	}
}
