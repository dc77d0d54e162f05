/*
 * Treats a WPF Grid's Children as a stack of views: additions go on top, and Replace, Remove and
 * Pop act only on the last child. After each change the OnContentChanged hook runs, then any
 * completion callback is dispatched through UIExecutors rather than called inline. Subclasses
 * supply popup hosting and the view service factory; the factory is wrapped in SyncLazyRef and
 * read through ViewService.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zalritia.Common.Util;
using Scene.Mvvm.View;
using Scene.Util;

namespace Scene.Views
{
  public abstract class GridViewContainerBase : IViewContainer
  {
    public abstract IPopupViewContainer BeginPopupFlow(PopupType type);
    protected abstract IViewService CreateViewService();

    private readonly Grid _container;
    private readonly SyncLazyRef<IViewService> _viewService;

    public GridViewContainerBase(Grid container)
    {
      _container = container;
      // The factory is passed as a delegate, and ViewService reads the wrapped value.
      _viewService = new SyncLazyRef<IViewService>(CreateViewService);
    }

    public Grid Container { get { return _container; } }

    protected internal interface IPopupParent
    {
      void OnPopupShown(IPopupViewContainer popup);
      void OnPopupClosed(IPopupViewContainer popup);
      Window GetWindow();
    }

    protected virtual void OnContentChanged() { }

    public virtual void Replace(UIElement view, ViewTransition transition, Action completed)
    {
      var children = Container.Children;
      // On an empty grid this simply adds the view; otherwise the last child is swapped for it.
      if (children.Count == 0)
        children.Add(view);
      else
      {
        children.RemoveAt(children.Count - 1);
        children.Add(view);
      }
      OnContentChanged();
      if (completed != null) UIExecutors.Dispatch(completed);
    }

    public virtual void Add(UIElement view, ViewTransition transition, Action completed)
    {
      Container.Children.Add(view);
      OnContentChanged();
      if (completed != null) UIExecutors.Dispatch(completed);
    }

    public virtual void Remove(UIElement view, ViewTransition transition, Action completed)
    {
      var children = Container.Children;
      // Removes the last child, not a child looked up by view; on an empty grid nothing is
      // removed, but OnContentChanged and completed still run.
      if (children.Count > 0) children.RemoveAt(children.Count - 1);
      OnContentChanged();
      if (completed != null) UIExecutors.Dispatch(completed);
    }

    public virtual bool Pop(ViewTransition transition, Action<UIElement> completed)
    {
      var children = Container.Children;

      // An empty grid returns false and skips both the hook and the callback; otherwise the
      // removed view is passed to completed.
      if (children.Count == 0)
      {
        return false;
      }

      var oldView = children[children.Count - 1];
      children.RemoveAt(children.Count - 1);
      OnContentChanged();

      if (completed != null)
      {
        UIExecutors.Dispatch(() => completed(oldView));
      }

      return true;
    }

    public IViewService ViewService { get { return _viewService.Value; } }
  }
}
