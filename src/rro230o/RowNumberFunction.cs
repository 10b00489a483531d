// _ROW_NUMBER_([partition values...]): the running number of the row within its partition, counted per query in the evaluation context.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class RowNumberFunction : ScalarFunction {
		public RowNumberFunction() : base("_ROW_NUMBER_", 12, 0, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (context == null) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The function {0} needs an evaluation context.", new object[] { GetName() }), new object[0]);
			}
			TextBuilder key = new TextBuilder().Append(GetName());
			foreach (object arg in args) {
				key.Append('\u0001').Append(ValueConverter.GetValueAsString(arg, "\u0000"));
			}
			object count = context.GetState(key.ToString());
			long number = (count == null ? 0L : (long)count) + 1;
			context.SetState(key.ToString(), number);
			return number;
		}
	}
}
