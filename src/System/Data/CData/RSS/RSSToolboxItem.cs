/*
 * Toolbox entries that drop the provider's data adapter or connection onto a design surface. The
 * adapter item creates an adapter with four hidden, uniquely named commands and references the
 * provider assembly in the project. It then runs the data adapter wizard and returns the adapter
 * plus whichever commands it still holds. The connection item lets the base class create the
 * connection. It then sets the connection string from an editor dialog when the user accepts it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel.Design;
using System.Collections;
using System.Data.Common;
using System.Windows.Forms;
using System.Reflection;

namespace System.Data.CData.RSS {
  [Serializable]
  [ToolboxItem(typeof(RSSDataAdapterToolboxItem))]
  [ToolboxItemFilter("System.Data.CData.RSS.RSSDataAdapter", ToolboxItemFilterType.Allow)]
  internal sealed class RSSDataAdapterToolboxItem : ToolboxItem {
    public RSSDataAdapterToolboxItem()
      : base(typeof(RSSDataAdapter)) {
    }

    public RSSDataAdapterToolboxItem(Bitmap icon)
      : this() {
      this.Bitmap = icon;
    }

    /// <summary>
    /// Constructor used by serialization; Deserialize restores the toolbox item's state from info.
    /// </summary>
    private RSSDataAdapterToolboxItem(SerializationInfo info, StreamingContext context) : base(typeof(RSSDataAdapter)) {
      Deserialize(info, context);
    }

    protected override IComponent[] CreateComponentsCore(IDesignerHost host) {

      IWin32Window parent = DesignUtil.GetParentWindowHandle(host);
      Type typeVSDesignerBootStrap = DesignUtil.GetVSType("Microsoft.VSDesigner.VSDesignerPackage.VSDesignerBootStrap");

      // Make sure VS Data designer is loaded
      host.GetService(typeVSDesignerBootStrap);

      // Commands are added to this container as they are created, so each UniqueCommandName call
      // sees the names taken before it.
      IContainer container = host.Container;

      IDbDataAdapter adapter = (IDbDataAdapter)new RSSDataAdapter();
      if (adapter == null) {
        return null;
      }

      if (!(adapter is IComponent)) {
        return null;
      }

      ArrayList components = new ArrayList();
      DbProviderFactory factory = (DbProviderFactory)new RSSProviderFactory();
      // With this prefix the names come out as rssSelectCommand1, rssInsertCommand1 and so on.
      string prefix = "rss";

      // Create SelectCommand
      adapter.SelectCommand = (IDbCommand)factory.CreateCommand();
      // Hidden commands stay out of the component tray and are removed together with the adapter
      // by RemoveObj.
      if (adapter.SelectCommand is DbCommand) {
        ((DbCommand)adapter.SelectCommand).DesignTimeVisible = false;
      }
      // A second adapter on the same surface gets rssSelectCommand2, because rssSelectCommand1 is
      // already in the container.
      container.Add((IComponent)adapter.SelectCommand, DesignUtil.UniqueCommandName(container, prefix + "SelectCommand"));

      // Create InsertCommand
      adapter.InsertCommand = (IDbCommand)factory.CreateCommand();
      if (adapter.InsertCommand is DbCommand) {
        ((DbCommand)adapter.InsertCommand).DesignTimeVisible = false;
      }
      container.Add((IComponent)adapter.InsertCommand, DesignUtil.UniqueCommandName(container, prefix + "InsertCommand"));

      // Create UpdateCommand
      adapter.UpdateCommand = (IDbCommand)factory.CreateCommand();
      if (adapter.UpdateCommand is DbCommand) {
        ((DbCommand)adapter.UpdateCommand).DesignTimeVisible = false;
      }
      container.Add((IComponent)adapter.UpdateCommand, DesignUtil.UniqueCommandName(container, prefix + "UpdateCommand"));

      // Create DeleteCommand
      adapter.DeleteCommand = (IDbCommand)factory.CreateCommand();
      if (adapter.DeleteCommand is DbCommand) {
        ((DbCommand)adapter.DeleteCommand).DesignTimeVisible = false;
      }
      container.Add((IComponent)adapter.DeleteCommand, DesignUtil.UniqueCommandName(container, prefix + "DeleteCommand"));

      ITypeResolutionService typeResolver = (ITypeResolutionService)host.GetService(typeof(ITypeResolutionService));

      // Referencing the adapter's assembly through the type resolution service adds it to the
      // project's references.
      Assembly asm = adapter.GetType().Module.Assembly;
      if (typeResolver != null) {
        typeResolver.ReferenceAssembly(asm.GetName());
      }

      // The adapter is added to the container after its commands and is the first element of the
      // returned array.
      container.Add((IComponent)adapter);
      components.Add(adapter);

      System.Windows.Forms.Form form = DesignUtil.GetDataAdapterWizard(host, adapter);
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

      // The command properties are read again after the wizard closes, so the result holds
      // whatever commands the adapter has at that point; null slots are skipped.
      IComponent[] comps = new IComponent[] { (IComponent)adapter.SelectCommand, (IComponent)adapter.InsertCommand, (IComponent)adapter.UpdateCommand, (IComponent)adapter.DeleteCommand };
      foreach (IComponent comp in comps) {
        if (comp != null) {
          components.Add(comp);
        }
      }

      return (IComponent[])components.ToArray(typeof(IComponent));
    }
  }

  [Serializable]
  [ToolboxItem(typeof(RSSConnectionToolboxItem))]
  [ToolboxItemFilter("System.Data.CData.RSS.RSSConnection", ToolboxItemFilterType.Allow)]
  internal sealed class RSSConnectionToolboxItem : ToolboxItem {
    public RSSConnectionToolboxItem()
        : base(typeof(RSSConnection)) {
    }

    public RSSConnectionToolboxItem(Bitmap icon)
      : this() {
      this.Bitmap = icon;
    }

    private RSSConnectionToolboxItem(SerializationInfo info, StreamingContext context) : base(typeof(RSSConnection)) {
      Deserialize(info, context);
    }

    /// <summary>
    /// The base implementation creates the connection first, so the editor's result can be applied
    /// to comps[0]. If the dialog is not accepted, the connection is returned with no connection
    /// string set. The editor is disposed when the method returns.
    /// </summary>
    protected override IComponent[] CreateComponentsCore(IDesignerHost host, IDictionary defaultValues) {
      using RSSConnectionStringEditor editor = new RSSConnectionStringEditor(host);
      editor.ConnectionStringBuilder = new RSSConnectionStringBuilder();
      IComponent[] comps = base.CreateComponentsCore(host, defaultValues);
      if (editor.ShowDialog() == DialogResult.OK) {
        ((RSSConnection)comps[0]).ConnectionString = editor.ConnectionStringBuilder.ToString();
      }
      return comps;
    }
  }
}
