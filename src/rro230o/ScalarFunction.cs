// ScalarFunction: base of the SQL scalar functions: name, result type code and the allowed argument count (maxArgs -1 = no limit).
using System;
using EvdeFen.Sql;

namespace rro230o {
	abstract class ScalarFunction : IFunction {
		private readonly string name;
		private readonly int dataType, minArgs, maxArgs;

		protected ScalarFunction(string name, int dataType, int minArgs, int maxArgs) {
			this.name = name;
			this.dataType = dataType;
			this.minArgs = minArgs;
			this.maxArgs = maxArgs;
		}

		public string GetName() { return name; }

		public virtual bool IsServerSideFunction() { return false; }

		// True for a function whose argument is a whole expression to evaluate (EXPR overrides it).
		public virtual bool IsExpressionFunction() { return false; }

		public virtual IFunctionArg Prepare(IFunctionArg[] args) {
			CheckArgumentCount(args == null ? 0 : args.Length);
			return new FunctionArg(new MetaInfo(-1, "", "", "", "", name, name, dataType, 0, 0, 0, 0, false, false, false, true, true, false, false, null, null, null), null);
		}

		public abstract object Evaluate(FunctionEvaluationContext context, object[] args);

		protected void CheckArgumentCount(object[] args) { CheckArgumentCount(args == null ? 0 : args.Length); }

		private void CheckArgumentCount(int count) {
			if (count >= minArgs && (maxArgs < 0 || count <= maxArgs)) {
				return;
			}
			string expected = minArgs == maxArgs ? minArgs.ToString() : maxArgs < 0 ? "at least " + minArgs : minArgs + " to " + maxArgs;
			throw FunctionErrors.Create("Function", FunctionErrors.Format("The function {0} requires {1} argument(s) but {2} were given.", new object[] { name, expected, count }), new object[0]);
		}

		protected bool IsNull(object value) { return value == null || value is DBNull; }
	}
}
