/*
 * Designer for command components. It offers a preview verb and reflects the command's own
 * DesignTimeVisible setting in the design-time attributes. It clears the parameters when a
 * connected command's text is emptied. It sets the Connection to null when the connection
 * component it uses is deleted from the surface.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data.Common;

namespace System.Data.CData.RSS {
  public class RSSCommandDesigner : RSSBaseDesigner {

    /// <summary>
    /// Defaults to visible when Initialize receives no component; PreFilterAttributes turns this
    /// value into the DesignTimeVisibleAttribute.
    /// </summary>
    private bool visible = true;

    public override void Initialize(IComponent component) {
      if (component != null) {
        visible = ((DbCommand)component).DesignTimeVisible;
      }
      base.Initialize(component);
    }

    protected override DesignerVerbCollection GetVerbs() {
      DesignerVerbCollection verbs = new DesignerVerbCollection();
      verbs.Add(new DesignerVerb(DesignerMessages.VERB_PREVIEW, OnPreviewData));
      return verbs;
    }

    public void OnPreviewData(object sender, EventArgs e) {
      System.Windows.Forms.Form form = DesignUtil.GetPreviewDialog(Component.Site, Component);
      try {
        form.ShowDialog();
      } finally {
        if (form != null) {
          form.Dispose();
        }
      }
    }

    /// <summary>
    /// Reacts only to CommandText changes on this designer's own command. Example: "SELECT * FROM
    /// Feed" changed to "" on a command with a connection string clears Parameters, while a change
    /// from null to "" does nothing.
    /// </summary>
    protected override void OnComponentChanged(object source, ComponentChangedEventArgs e) {
      if (e.Member == null)
        return;

      if (e.Component == null)
        return;

      if (e.Component != this.Component)
        return;

      if (!"CommandText".Equals(e.Member.Name))
        return;

      string oldCmdText = (string)e.OldValue;
      string newCmdText = (string)e.NewValue;

      if (!(oldCmdText == null || oldCmdText.Equals(newCmdText))) {
        IDbCommand command = (IDbCommand)Component;
        if (!(command.Connection == null || string.IsNullOrEmpty(command.Connection.ConnectionString))) {
          if (string.IsNullOrEmpty(command.CommandText)) {
            command.Parameters.Clear();
          }
        }
      }
    }

    /// <summary>
    /// Ignores its own removal and non-connection components. Clearing goes through the property
    /// descriptor instead of a direct assignment, so the change passes through the designer's
    /// change notifications.
    /// </summary>
    protected override void OnComponentRemoved(object source, ComponentEventArgs e) {
      if (e.Component == null)
        return;

      if (e.Component == this.Component)
        return;

      IDbConnection conn = e.Component as IDbConnection;
      if (conn == null)
        return;

      IDbCommand command = (IDbCommand)Component;
      if (conn == command.Connection) {
        TypeDescriptor.GetProperties(command)["Connection"].SetValue(command, null);
      }
    }

    protected override void PreFilterAttributes(IDictionary attributes) {
      base.PreFilterAttributes(attributes);
      Attribute visibility = new DesignTimeVisibleAttribute(visible);
      // Keying by TypeId replaces any existing DesignTimeVisibleAttribute, so each command is
      // shown or hidden according to its own setting.
      attributes[visibility.TypeId] = visibility;
    }
  }
}
