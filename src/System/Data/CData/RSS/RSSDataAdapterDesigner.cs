/*
 * Designer for the data adapter. It offers configure, generate-dataset and preview verbs that open
 * Visual Studio dialogs. It keeps the adapter's four command properties consistent with the
 * components in the container. Replacing a command property, or disposing the adapter, removes the
 * hidden commands from the container. Deleting a command component clears every adapter property
 * that points at it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace System.Data.CData.RSS {
  public class RSSDataAdapterDesigner : RSSBaseDesigner {

    protected override DesignerVerbCollection GetVerbs() {
      DesignerVerbCollection verbs = new DesignerVerbCollection();
      verbs.Add(new DesignerVerb(DesignerMessages.VERB_CONF_ADAPTER, OnConfigureDataAdapter));
      verbs.Add(new DesignerVerb(DesignerMessages.VERB_GENERATE, OnGenerateDataSet));
      verbs.Add(new DesignerVerb(DesignerMessages.VERB_PREVIEW, OnPreviewData));
      return verbs;
    }

    /// <summary>
    /// Each command is detached before RemoveObj removes it. The removed-component handler stays
    /// subscribed until base.Dispose runs, so detaching first means it finds no property still
    /// referencing the command.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        IDbDataAdapter adapter = (IDbDataAdapter)Component;
        System.ComponentModel.IComponent comp = (System.ComponentModel.IComponent)adapter.SelectCommand;
        if (comp != null) {
          adapter.SelectCommand = null;
          RemoveObj(comp);
        }

        comp = (System.ComponentModel.IComponent)adapter.UpdateCommand;
        if (comp != null) {
          adapter.UpdateCommand = null;
          RemoveObj(comp);
        }

        comp = (System.ComponentModel.IComponent)adapter.InsertCommand;
        if (comp != null) {
          adapter.InsertCommand = null;
          RemoveObj(comp);
        }

        comp = (System.ComponentModel.IComponent)adapter.DeleteCommand;
        if (comp != null) {
          adapter.DeleteCommand = null;
          RemoveObj(comp);
        }
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// When a command property is replaced, the previous command is removed from the container
    /// unless it is visible. The step is skipped when nothing was assigned before or the value did
    /// not change.
    /// </summary>
    protected override void OnComponentChanged(object source, ComponentChangedEventArgs e) {
      if (e.Member == null)
        return;

      if (e.Component == null)
        return;

      if (e.Component != this.Component)
        return;

      switch (e.Member.Name) {
        case "SelectCommand":
        case "UpdateCommand":
        case "InsertCommand":
        case "DeleteCommand":
          if (!(e.OldValue == null || e.OldValue.Equals(e.NewValue))) {
            RemoveObj((System.ComponentModel.IComponent)e.OldValue);
          }
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// One command can fill several slots, so each property is checked separately and cleared
    /// through its descriptor, which routes the change through the designer's notifications.
    /// </summary>
    protected override void OnComponentRemoved(object source, ComponentEventArgs e) {
      if (Component == null || e.Component == null)
        return;

      if (!(e.Component is IDbCommand))
        return;

      IDbDataAdapter adapter = (IDbDataAdapter)Component;
      PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(adapter);

      if (adapter.SelectCommand == e.Component) {
        properties["SelectCommand"].SetValue(adapter, null);
      }
      if (adapter.UpdateCommand == e.Component) {
        properties["UpdateCommand"].SetValue(adapter, null);
      }
      if (adapter.InsertCommand == e.Component) {
        properties["InsertCommand"].SetValue(adapter, null);
      }
      if (adapter.DeleteCommand == e.Component) {
        properties["DeleteCommand"].SetValue(adapter, null);
      }
    }

    /// <summary>
    /// The designer host serves as the wizard's service provider and also supplies the owner
    /// window; without an owner the wizard is shown unowned.
    /// </summary>
    public void OnConfigureDataAdapter(object sender, EventArgs e) {
      IDbDataAdapter adapter = (IDbDataAdapter)Component;

      if (adapter != null) {
        IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
        Form form = DesignUtil.GetDataAdapterWizard(host, adapter);

        IWin32Window parent = DesignUtil.GetParentWindowHandle(host);
        try {
          if (parent != null) {
            form.ShowDialog(parent);
          } else {
            form.ShowDialog();
          }
        } finally {
          if (form != null) {
            form.Dispose();
          }
        }
      }
    }

    public void OnGenerateDataSet(object sender, EventArgs e) {
      // The component's site is the service provider for the schema generator dialog.
      Form form = DesignUtil.GetSchemaGenDialog(Component.Site);
      try {
        form.ShowDialog();
      } finally {
        if (form != null) {
          form.Dispose();
        }
      }
    }

    public void OnPreviewData(object sender, EventArgs e) {
      // The preview dialog receives the adapter itself as the object to preview.
      Form form = DesignUtil.GetPreviewDialog(Component.Site, Component);
      try {
        form.ShowDialog();
      } finally {
        if (form != null) {
          form.Dispose();
        }
      }
    }
  }
}
