/*
 * Implements IFlowHost over a single view container: pushes, pops and popup requests are forwarded
 * to it, while the context and the container's view service are captured once at construction.
 * PopupFlowBase builds on it by asking its parent host for a popup container and then hosting its
 * own flow in that container.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Scene.Mvvm.View;

namespace Scene.Mvvm.Flow
{
    /// <summary>
    /// Provides nested host support for a top level flow host, which supports Push/Pop for
    /// a single flow instance and host instance and popup support...
    /// </summary>
    public class StandAloneFlowHost<TViewContainer> : IFlowHost
        where TViewContainer : IViewContainer
    {
        public StandAloneFlowHost(IFlowContext context, TViewContainer viewContainer)
        {
            Context = context;
            ViewContainer = viewContainer;
            ViewService = viewContainer.ViewService;
        }

        #region IFlowHost Members

        public IFlowContext Context { get; private set; }

        public TViewContainer ViewContainer { get; private set; }

        public IViewService ViewService { get; private set; }

        public void PushView(UIElement element, ViewTransition transition, Action completed)
        {
            ViewContainer.Add(element, transition, completed);
        }

        public void PopView(ViewTransition transition, Action<UIElement> completed)
        {
            ViewContainer.Pop(transition, completed);
        }

        public void PopView()
        {
            // Shortcut that pops without a transition and without a completion callback.
            PopView(ViewTransition.None, null);
        }

        public IPopupViewContainer BeginPopup(PopupType type)
        {
            return ViewContainer.BeginPopupFlow(type);
        }

        #endregion
    }
}
