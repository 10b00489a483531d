// ConnectionPropertyGrid: the editor's grid of connection properties, ordered by the platform's category hierarchy; ConnectionPropertyGridBinder binds a builder to it.
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace System.Data.CData.RSS {
	public class ConnectionPropertyGrid : PropertyGrid {
		internal string[] Categories = new string[0];

		/// <summary>Takes the hierarchy: the categories in the order the grid shows them, comma-separated.</summary>
		public void Oj(string hierarchy) { Categories = (hierarchy ?? "").Split(','); }

		/// <summary>Groups the properties under their categories, or shows them as one list in hierarchy order.</summary>
		public void E(bool grouped) { PropertySort = grouped ? PropertySort.Categorized : PropertySort.NoSort; }
	}

	internal static class ConnectionPropertyGridBinder {
		public static void Bind(ConnectionPropertyGrid grid, RSSConnectionStringBuilder builder) {
			grid.SelectedObject = new ConnectionPropertyView(builder, grid.Categories);
		}

		/// <summary>The builder's properties, listed by category rank, then in the order the builder declares them.</summary>
		private sealed class ConnectionPropertyView : CustomTypeDescriptor {
			private readonly RSSConnectionStringBuilder builder;
			private readonly string[] categories;

			public ConnectionPropertyView(RSSConnectionStringBuilder builder, string[] categories) : base(TypeDescriptor.GetProvider(builder).GetTypeDescriptor(builder)) {
				this.builder = builder;
				this.categories = categories;
			}

			public override TypeConverter GetConverter() { return new TypeConverter(); }

			public override object GetPropertyOwner(PropertyDescriptor pd) { return builder; }

			public override PropertyDescriptorCollection GetProperties() { return GetProperties(null); }

			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) {
				string[] declared = builder.GetType().GetProperties().Select(p => p.Name).ToArray();
				PropertyDescriptor[] ordered = TypeDescriptor.GetProperties(builder, attributes).Cast<PropertyDescriptor>()
					.OrderBy(p => Array.IndexOf(categories, p.Category) is int rank && rank >= 0 ? rank : categories.Length)
					.ThenBy(p => Array.IndexOf(declared, p.Name)).ToArray();
				return new PropertyDescriptorCollection(ordered, true);
			}
		}
	}
}
