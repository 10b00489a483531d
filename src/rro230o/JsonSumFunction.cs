// JSON_SUM(json [, path]): the sum of the numbers in a JSON array (at a $-path).
namespace rro230o {
	using System.Collections.Generic;
	using System.Linq;

	class JsonSumFunction : JsonAggregate {
		public JsonSumFunction() : base("JSON_SUM") { }

		protected override double Of(List<double> numbers) { return numbers.Sum(); }
	}
}
