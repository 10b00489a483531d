// FileSelector and FolderSelector: property-grid editors that pick a file or a folder for a path property.
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace System.Data.CData.RSS {
	public class FileSelector : UITypeEditor {
		/// <summary>
		/// Modal makes the property grid show an ellipsis button that opens the dialog in
		/// EditValue.
		/// </summary>
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) { return UITypeEditorEditStyle.Modal; }

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			using (OpenFileDialog dialog = new OpenFileDialog()) {
				dialog.FileName = value as string;
				// Turned off so that the user can name a file that does not exist yet.
				dialog.CheckFileExists = false;
				// Cancelling returns the old value unchanged, so the property keeps its setting.
				return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : value;
			}
		}
	}

	public class FolderSelector : UITypeEditor {
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) { return UITypeEditorEditStyle.Modal; }

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
				// The as cast gives null for a value that is not a string, so the dialog opens
				// with no folder chosen in advance.
				dialog.SelectedPath = value as string;
				return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : value;
			}
		}
	}
}
