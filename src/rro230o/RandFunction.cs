// RAND: a random number from 0 (inclusive) to 1 (exclusive); a seed argument gives a repeatable number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class RandFunction : ScalarFunction {
		private static readonly Random random = new Random();

		public RandFunction() : base("RAND", 8, 0, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (args.Length > 0 && !IsNull(args[0])) {
				return new Random(ValueConverter.GetValueAsInt(args[0], 0)).NextDouble();
			}
			lock (random) {
				return random.NextDouble();
			}
		}
	}
}
