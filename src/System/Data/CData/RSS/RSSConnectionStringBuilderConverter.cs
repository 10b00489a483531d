// RSSConnectionStringBuilderConverter: offers a property's CandidateValue list as a drop-down in the property grid.
using System.ComponentModel;

namespace System.Data.CData.RSS {
	public class RSSConnectionStringBuilderConverter : StringConverter {
		/// <summary>
		/// Looks up the CandidateValueAttribute on the property being edited, returning null when
		/// the grid supplies no context or no property descriptor.
		/// </summary>
		private static CandidateValueAttribute Candidates(ITypeDescriptorContext context) {
			return context == null || context.PropertyDescriptor == null ? null
				: (CandidateValueAttribute)context.PropertyDescriptor.Attributes[typeof(CandidateValueAttribute)];
		}

		/// <summary>
		/// A drop-down is offered only when a candidate attribute is found, so other string
		/// properties keep a plain text box.
		/// </summary>
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return Candidates(context) != null; }

		/// <summary>
		/// Returning false leaves the list non-exclusive, so the user may still type a value that
		/// is not among the candidates.
		/// </summary>
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return false; }

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
			CandidateValueAttribute candidates = Candidates(context);
			// With no candidate attribute there is no list, so null is returned rather than an
			// empty collection.
			return candidates == null ? null : new StandardValuesCollection(candidates.Values);
		}
	}

	/// <summary>
	/// Gives the property grid the builder's properties in the order the builder declares them.
	/// </summary>
	public class RSSConnectionStringBuilderPropertySorter : ExpandableObjectConverter {
		public override bool GetPropertiesSupported(ITypeDescriptorContext context) { return true; }

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes) {
			// The third argument asks for the type's own properties without consulting a custom
			// type descriptor on the value.
			PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(value, attributes, true);
			// The names are collected in the order reflection's GetProperties returns them on the
			// value's runtime type.
			Reflection.PropertyInfo[] declared = value.GetType().GetProperties();
			string[] order = new string[declared.Length];
			for (int n = 0; n < declared.Length; n++) order[n] = declared[n].Name;
			// Sort places each named property in that order, so the grid follows the type rather
			// than sorting alphabetically.
			return properties.Sort(order);
		}
	}
}
