// OperationContext: the context an op runs in: its input item, shared variables, the output row it fills, and the receiver its rows go to.
using System;
using System.Collections.Generic;

namespace rro230o {
	/// <summary>An operation: Run runs it in a context.</summary>
	interface IOperation {
		string bm();
		void Run(OperationContext context);
	}

	/// <summary>Receives the rows a sub-operation emits.</summary>
	interface IRowReceiver {
		void OnRow(AttributeItem row);
	}

	class OperationContext {
		private readonly OperationContext parent;
		private readonly AttributeItem input;
		private readonly IRowReceiver receiver;
		private readonly AttributeItem output;
		private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> log;

		/// <summary>A top-level context: its rows go to the receiver.</summary>
		public OperationContext(AttributeItem input, IRowReceiver receiver) {
			this.input = input ?? new AttributeItem();
			this.receiver = receiver;
			output = new AttributeItem();
			log = new List<string>();
		}

		/// <summary>A sub-operation's context: it shares the parent's variables, output row and log.</summary>
		private OperationContext(OperationContext parent, AttributeItem input, IRowReceiver receiver) {
			this.parent = parent;
			this.input = input ?? new AttributeItem();
			this.receiver = receiver;
			output = parent.output;
			log = parent.log;
		}

		public string GetInput(string name) { return input.Get(name); }
		public int GetInputCount(string name) { return input.Count(name); }
		public string GetInput(string name, int index) { return input.Get(name, index); }

		/// <summary>The input attributes, each with its first value.</summary>
		public OrderedMap GetInputs() {
			OrderedMap all = new OrderedMap();
			foreach (string name in input.Names) all.Put(name, input.Get(name));
			return all;
		}

		public object GetVariable(string name) {
			for (OperationContext context = this; context != null; context = context.parent) {
				object value;
				if (context.variables.TryGetValue(name, out value)) return value;
			}
			return null;
		}

		public void SetVariable(string name, object value) { variables[name] = value; }

		public void SetOutput(string name, string value) { output.Set(name, value); }
		public void SetOutput(string name, string value, int index) { output.Set(name, value, index); }

		/// <summary>Hands a copy of the current output row to the receiver, then starts a new row.</summary>
		public void EmitRow() {
			if (receiver != null) receiver.OnRow(output.Copy());
			output.Remove("*");
		}

		/// <summary>Records a message for the caller, such as a schema file written.</summary>
		public void Log(string title, string message) { log.Add(title + ": " + message); }

		internal IList<string> Messages { get { return log; } }

		public void RunOperation(IOperation op, AttributeItem input, IRowReceiver receiver) { op.Run(Child(input, receiver)); }

		/// <summary>The context a sub-operation runs in.</summary>
		internal OperationContext Child(AttributeItem input, IRowReceiver receiver) { return new OperationContext(this, input, receiver); }
		public void RunOperation(IOperation op, AttributeItem input) { RunOperation(op, input, null); }
		public AttributeItem GetOutput() { return output; }
		public AttributeItem NewItem() { return new AttributeItem(); }
	}
}
