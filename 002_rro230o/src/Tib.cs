// RAND: a random number from 0 (inclusive) to 1 (exclusive); a seed argument gives a repeatable number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tib : Xm {
		private static readonly Random random = new Random();

		public Tib() : base("RAND", 8, 0, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (args.Length > 0 && !q(args[0])) {
				return new Random(M.GetValueAsInt(args[0], 0)).NextDouble();
			}
			lock (random) {
				return random.NextDouble();
			}
		}
	}
}
