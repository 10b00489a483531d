// JSON_AVG(json [, path]): the average of the numbers in a JSON array (at a $-path).
namespace rro230o {
	using System.Collections.Generic;
	using System.Linq;

	class JsonAvgFunction : JsonAggregate {
		public JsonAvgFunction() : base("JSON_AVG") { }

		protected override double Of(List<double> numbers) { return numbers.Average(); }
	}
}
