// FROM_UNIXTIME(seconds [, format]): the local date of a Unix time, or that date formatted as DATE_FORMAT does.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tmf : Xm {
		public Tmf() : base("FROM_UNIXTIME", 6, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = new VW((long)Math.Round(M.GetValueAsDouble(args[0], 0) * 1000));
			if (args.Length > 1) {
				return new TXX().Evaluate(context, new object[] { date, args[1] });
			}
			return date;
		}
	}
}
