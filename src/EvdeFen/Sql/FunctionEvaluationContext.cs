// FunctionEvaluationContext: per-query state shared by the function calls of one query (e.g. _ROW_NUMBER_ counters).
using System.Collections.Generic;

namespace EvdeFen.Sql {
	public class FunctionEvaluationContext {
		private readonly Dictionary<string, object> state = new Dictionary<string, object>();

		public object GetState(string key) {
			object value;
			return state.TryGetValue(key, out value) ? value : null;
		}

		public void SetState(string key, object value) { state[key] = value; }
	}
}
