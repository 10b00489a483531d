// JSON_MAX(json [, path]): the largest number in a JSON array (at a $-path).
namespace rro230o {
	using System.Collections.Generic;
	using System.Linq;

	class JsonMaxFunction : JsonAggregate {
		public JsonMaxFunction() : base("JSON_MAX") { }

		protected override double Of(List<double> numbers) { return numbers.Max(); }
	}
}
