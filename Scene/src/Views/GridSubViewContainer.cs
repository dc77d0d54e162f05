/*
 * A grid-backed container nested in a parent container; it reuses the parent's view service and
 * hands popup requests to the parent, so the parent hosts popups opened from this area.
 */
using System.Windows.Controls;
using Zalritia.Common.Util;
using Scene.Mvvm;
using Scene.Mvvm.View;
using Scene.Util;
using Scene.ViewModels.Popup;
using Scene.Views.Popup;

namespace Scene.Views
{
  public class GridSubViewContainer : GridViewContainerBase, IViewContainer
  {
    private readonly IViewContainer _parent;

    public GridSubViewContainer(IViewContainer parent, Grid container)
      : base(container)
    {
      _parent = parent;
    }

    protected override IViewService CreateViewService()
    {
      return _parent.ViewService;
    }

    public override IPopupViewContainer BeginPopupFlow(PopupType type)
    {
      return _parent.BeginPopupFlow(type);
    }
  }
}
