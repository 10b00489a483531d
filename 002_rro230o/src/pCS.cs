// pCS: the context an op runs in: its input item, shared variables, the output row it fills, and the receiver its rows go to.
using System;
using System.Collections.Generic;

namespace rro230o {
	/// <summary>An operation: xh runs it in a context.</summary>
	interface jV {
		string bm();
		void xh(pCS context);
	}

	/// <summary>Receives the rows a sub-operation emits.</summary>
	interface SY {
		void bl(pWg row);
	}

	class pCS {
		private readonly pCS parent;
		private readonly pWg input;
		private readonly SY receiver;
		private readonly pWg output;
		private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> log;

		/// <summary>A top-level context: its rows go to the receiver.</summary>
		public pCS(pWg input, SY receiver) {
			this.input = input ?? new pWg();
			this.receiver = receiver;
			output = new pWg();
			log = new List<string>();
		}

		/// <summary>A sub-operation's context: it shares the parent's variables, output row and log.</summary>
		private pCS(pCS parent, pWg input, SY receiver) {
			this.parent = parent;
			this.input = input ?? new pWg();
			this.receiver = receiver;
			output = parent.output;
			log = parent.log;
		}

		public string OD(string name) { return input.Ua(name); }
		public int Oe(string name) { return input.Count(name); }
		public string yQ(string name, int index) { return input.Get(name, index); }

		/// <summary>The input attributes, each with its first value.</summary>
		public pma Ug() {
			pma all = new pma();
			foreach (string name in input.Names) all.aw(name, input.Ua(name));
			return all;
		}

		public object Uw(string name) {
			for (pCS context = this; context != null; context = context.parent) {
				object value;
				if (context.variables.TryGetValue(name, out value)) return value;
			}
			return null;
		}

		public void cS(string name, object value) { variables[name] = value; }

		public void yg(string name, string value) { output.cD(name, value); }
		public void Sm(string name, string value, int index) { output.Set(name, value, index); }

		/// <summary>Hands a copy of the current output row to the receiver, then starts a new row.</summary>
		public void Fl() {
			if (receiver != null) receiver.bl(output.Copy());
			output.Ut("*");
		}

		/// <summary>Records a message for the caller, such as a schema file written.</summary>
		public void yz(string title, string message) { log.Add(title + ": " + message); }

		internal IList<string> Messages { get { return log; } }

		public void St(jV op, pWg input, SY receiver) { op.xh(Child(input, receiver)); }

		/// <summary>The context a sub-operation runs in.</summary>
		internal pCS Child(pWg input, SY receiver) { return new pCS(this, input, receiver); }
		public void ci(jV op, pWg input) { St(op, input, null); }
		public pWg Uz() { return output; }
		public pWg Fw() { return new pWg(); }
	}
}
