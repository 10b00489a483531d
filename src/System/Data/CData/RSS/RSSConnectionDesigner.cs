/*
 * Adds one designer verb to the connection component that opens the connection string editor,
 * pre-filled from the component's current string, and writes the edited string back through the
 * property descriptor only when the dialog returns OK.
 */
using System.ComponentModel;
using System.ComponentModel.Design;

namespace System.Data.CData.RSS {
  public class RSSConnectionDesigner : RSSBaseDesigner {

    protected override DesignerVerbCollection GetVerbs() {
      DesignerVerbCollection verbs = new DesignerVerbCollection();
      verbs.Add(new DesignerVerb(DesignerMessages.VERB_CONNSTRING, OnConnectionString));
      return verbs;
    }

    /// <summary>
    /// The connection string is set through its property descriptor, so the designer records the
    /// change and can undo it.
    /// </summary>
    public void OnConnectionString(object sender, EventArgs e) {
      using RSSConnectionStringEditor editor = new RSSConnectionStringEditor(Component.Site);
      editor.Site = Component.Site;
      RSSConnectionStringBuilder builder = new RSSConnectionStringBuilder();
      // Seeding the builder from the current value lets the editor show and keep the existing
      // settings.
      builder.ConnectionString = (Component as System.Data.Common.DbConnection).ConnectionString;
      editor.ConnectionStringBuilder = builder;
      // Any result other than OK leaves the connection string unchanged.
      if (editor.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
        TypeDescriptor.GetProperties(Component)["ConnectionString"].SetValue(Component, editor.ConnectionStringBuilder.ConnectionString);
      }
    }
  }
}
