/*
 * Resolves Visual Studio data-designer types by name at run time and wraps them in helpers for the
 * designers and toolbox items: dialog factories, a list of saved connections, an owner-window
 * lookup and unique component naming. GetVSType builds an assembly-qualified name and picks the
 * designer assembly from the running CLR's major version. Each dialog factory passes the resolved
 * type to Activator.CreateInstance along with a service provider. GetConnections drives the
 * connection manager entirely through reflection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Reflection;

namespace System.Data.CData.RSS {
  internal static class DesignUtil {
    public const string VS_DESIGNER_2008_ASSEMBLY = "Microsoft.VSDesigner, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    public const string VS_DESIGNER_2010_ASSEMBLY = "Microsoft.VSDesigner, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

    /// <summary>
    /// Returns the dialog owner from IUIService, or null when there is no provider or no such
    /// service; callers then show dialogs without an owner.
    /// </summary>
    public static IWin32Window GetParentWindowHandle(IServiceProvider provider) {
      if (provider != null) {
        IUIService service = (IUIService)provider.GetService(typeof(IUIService));
        if (service != null) {
          return service.GetDialogOwnerWindow();
        }
      }
      return null;
    }

    /// <summary>
    /// The arguments must match a public constructor of the resolved wizard type, because
    /// Activator.CreateInstance picks the constructor from the argument types.
    /// </summary>
    public static Form GetDataAdapterWizard(IServiceProvider serviceProvider, IDbDataAdapter adapter) {
      Type wizard = GetVSType("Microsoft.VSDesigner.Data.VS.DataAdapterWizard");
      return (Form)Activator.CreateInstance(wizard, new object[] { serviceProvider, adapter });
    }

    public static Form GetSchemaGenDialog(IServiceProvider serviceProvider) {
      Type type = GetVSType("Microsoft.VSDesigner.Data.VS.SchemaGeneratorDialog");
      return (Form)Activator.CreateInstance(type, serviceProvider);
    }

    public static Form GetPreviewDialog(IServiceProvider serviceProvider, object obj) {
      Type type = GetVSType("Microsoft.VSDesigner.Data.VS.DataPreviewDialog");
      return (Form)Activator.CreateInstance(type, new object[] { serviceProvider, obj });
    }

    public static void ShowIncorrectVersionMessage(IWin32Window parentWindowHandle) {
      if (parentWindowHandle != null) {
        MessageBox.Show(parentWindowHandle, DesignerMessages.V4_NEEDED, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      } else {
        MessageBox.Show(DesignerMessages.V4_NEEDED, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Collects only the entries whose provider string equals providerName exactly; the comparison
    /// is ordinal and case-sensitive.
    /// </summary>
    public static List<ConnectionInfo> GetConnections(IServiceProvider serviceProvider, string providerName) {
      Type type = GetVSType("Microsoft.VSDesigner.Data.VS.VsConnectionManager");
      // Takes the first public constructor and assumes it accepts a single service provider
      // argument.
      ConstructorInfo ctor = type.GetConstructors()[0];
      object manager = ctor.Invoke(new object[] { serviceProvider });
      int cnt = (int)type.GetMethod("GetConnectionCount").Invoke(manager, null);
      MethodInfo getConnectionName = type.GetMethod("GetConnectionName");
      MethodInfo getProvider = type.GetMethod("GetProvider");
      MethodInfo getConnectionString = type.GetMethod("GetConnectionString");

      List<ConnectionInfo> connections = new List<ConnectionInfo>();
      if (cnt > 0) {
        for (int i = 0; i < cnt; i++) {
          // An entry whose reflected calls throw is skipped, so one bad entry still leaves the
          // rest of the list intact.
          try {
            string connectionString = (string)getConnectionString.Invoke(manager, new object[] { i });
            string provider = (string)getProvider.Invoke(manager, new object[] { i });
            string connectionName = (string)getConnectionName.Invoke(manager, new object[] { i });
            if (providerName.Equals(provider)) {
              connections.Add(new ConnectionInfo(connectionName, connectionString));
            }
          } catch (Exception) { }
        }
      }
      return connections;
    }

    public static Type GetVSType(string name) {
      Type type;
      if (Environment.Version.Major == 2) {
        type = Type.GetType(String.Format("{0}, {1}", name, DesignUtil.VS_DESIGNER_2008_ASSEMBLY));
      } else {
        type = Type.GetType(String.Format("{0}, {1}", name, DesignUtil.VS_DESIGNER_2010_ASSEMBLY));
      }
      return type;
    }

    /// <summary>
    /// Numbering starts at 1 and counts up until the name is free. If "rssSelectCommand1" already
    /// exists, the result is "rssSelectCommand2". Returns null when container is null.
    /// </summary>
    public static string UniqueCommandName(System.ComponentModel.IContainer container, string baseName) {
      string name = null;
      if (container != null) {
        System.ComponentModel.ComponentCollection col = container.Components;
        int i = 1;
        name = baseName + i.ToString();
        while (col[name] != null) {
          i++;
          name = baseName + i.ToString();
        }
      }
      return name;
    }
  }
}
