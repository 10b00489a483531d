// JSON_MIN(json [, path]): the smallest number in a JSON array (at a $-path).
namespace rro230o {
	using System.Collections.Generic;
	using System.Linq;

	class JsonMinFunction : JsonAggregate {
		public JsonMinFunction() : base("JSON_MIN") { }

		protected override double Of(List<double> numbers) { return numbers.Min(); }
	}
}
