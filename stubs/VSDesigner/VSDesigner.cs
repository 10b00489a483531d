// Stand-in for Visual Studio's Microsoft.VSDesigner types that DesignUtil loads by name: each dialog only names itself and what it was given.
using System;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Windows.Forms;

namespace Microsoft.VSDesigner.Data.VS {
	public class StandInDialog : Form {
		public StandInDialog(string title, string given) {
			Text = title;
			Controls.Add(new Label { Dock = DockStyle.Fill, Text = title + ": " + given });
		}

		protected static string Describe(object value) {
			IComponent component = value as IComponent;
			return component != null && component.Site != null ? component.Site.Name + " (" + value.GetType().Name + ")" : Convert.ToString(value);
		}
	}

	public class DataAdapterWizard : StandInDialog {
		public DataAdapterWizard(IServiceProvider serviceProvider, IDbDataAdapter adapter)
			: base("Data Adapter Wizard", Describe(adapter) + " with " + Describe(adapter.SelectCommand) + ", " + Describe(adapter.InsertCommand) + ", " + Describe(adapter.UpdateCommand) + ", " + Describe(adapter.DeleteCommand)) { }
	}

	public class SchemaGeneratorDialog : StandInDialog {
		public SchemaGeneratorDialog(IServiceProvider serviceProvider) : base("Generate Data Set", "the designer's components") { }
	}

	public class DataPreviewDialog : StandInDialog {
		public DataPreviewDialog(IServiceProvider serviceProvider, object component) : base("Preview Data", Describe(component)) { }
	}

	/// <summary>The host's saved connections: the connectionStrings section of the host's configuration.</summary>
	public class VsConnectionManager {
		private readonly ConnectionStringSettingsCollection connections = ConfigurationManager.ConnectionStrings;

		public VsConnectionManager(IServiceProvider serviceProvider) { }

		public int GetConnectionCount() { return connections.Count; }
		public string GetConnectionName(int index) { return connections[index].Name; }
		public string GetProvider(int index) { return connections[index].ProviderName; }
		public string GetConnectionString(int index) { return connections[index].ConnectionString; }
	}
}

namespace Microsoft.VSDesigner.VSDesignerPackage {
	/// <summary>The service type the toolbox item asks for so the host loads its data designers.</summary>
	public class VSDesignerBootStrap { }
}
