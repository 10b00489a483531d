/*
 * Base class for the provider's component designers. It caches the verb list that the subclass
 * builds and subscribes to the designer host's component-removed and component-changed events.
 * Both events go to empty virtual handlers that subclasses override. Initialize makes the
 * subscriptions and Dispose removes them.
 */
using System.ComponentModel;
using System.ComponentModel.Design;

namespace System.Data.CData.RSS {
  public abstract class RSSBaseDesigner : ComponentDesigner {

    private DesignerVerbCollection verbs = null;
    private IComponentChangeService changeService = null;

    protected abstract DesignerVerbCollection GetVerbs();

    /// <summary>
    /// The verb list is built lazily, so GetVerbs runs only on the first access.
    /// </summary>
    public override DesignerVerbCollection Verbs {
      get {
        if (verbs == null)
          verbs = GetVerbs();
        return verbs;
      }
    }

    public override void Initialize(IComponent component) {
      base.Initialize(component);
      // If the host offers no change service, nothing is subscribed and the handlers never run.
      changeService = (IComponentChangeService)GetService(typeof(IComponentChangeService));
      if (changeService != null) {
        changeService.ComponentRemoved += OnComponentRemoved;
        changeService.ComponentChanged += OnComponentChanged;
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing)
        if (changeService != null) {
          changeService.ComponentRemoved -= OnComponentRemoved;
          changeService.ComponentChanged -= OnComponentChanged;
          changeService = null;
        }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Components marked design-time visible stay in the container; only hidden ones, such as an
    /// adapter's internal commands, are removed. Component.Site must be set.
    /// </summary>
    protected void RemoveObj(System.ComponentModel.IComponent obj) {
      if (!TypeDescriptor.GetAttributes(obj).Contains(DesignTimeVisibleAttribute.Yes))
        Component.Site.Container.Remove(obj);
    }

    protected virtual void OnComponentRemoved(object source, ComponentEventArgs e) {

    }

    protected virtual void OnComponentChanged(object source, ComponentChangedEventArgs e) {

    }
  }
}
