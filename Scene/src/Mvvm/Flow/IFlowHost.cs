/*
 * Declares two host contracts that both expose a flow context and a view service. IFlowHost adds
 * pushing and popping views with a transition and completion callback, plus starting a popup of a
 * given type.
 */
using Scene.Mvvm.View;
using System;
using System.Windows;

namespace Scene.Mvvm.Flow
{
     public interface IFlowHost
     {
          IFlowContext Context { get; }
          IViewService ViewService { get; }

          void PushView(UIElement element, ViewTransition transition, Action completed);
          void PopView(ViewTransition transition, Action<UIElement> completed);
          IPopupViewContainer BeginPopup(PopupType type);
     }

     public interface IViewControllerHost
     {
          IFlowContext Context { get; }
          IViewService ViewService { get; }
     }
}
