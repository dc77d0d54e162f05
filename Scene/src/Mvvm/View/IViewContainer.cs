/*
 * Declares view containers that replace, add, remove and pop UI elements with a transition and a
 * completion callback, and that start popup flows. The popup variant adds showing, closing, a
 * Closed event, a title, an icon and resizability. The root variant adds a title and starts child
 * flows.
 */
using System;
using System.Windows.Media;

namespace Scene.Mvvm.View
{
     public interface IViewContainer
     {
          IViewService ViewService { get; }
          void Replace(System.Windows.UIElement view, ViewTransition transition, Action completed);
          void Add(System.Windows.UIElement view, ViewTransition transition, Action completed);
          void Remove(System.Windows.UIElement view, ViewTransition transition, Action completed);
          /// <summary>
          /// Unlike the other view operations, Pop returns a bool, and its callback receives a
          /// UIElement instead of taking no arguments.
          /// </summary>
          bool Pop(ViewTransition transition, Action<System.Windows.UIElement> completed);

          IPopupViewContainer BeginPopupFlow(PopupType type);
     }

     public interface IPopupViewContainer : IViewContainer
     {
          void Show();
          string Title { get; set; }
          ImageSource Icon { get; set; }
          bool IsResizable { get; set; }
          void Close();
          event Action Closed;
     }

     public interface IRootViewContainer : IViewContainer
     {
          string Title { get; set; }

          IViewContainer BeginChildFlow();
     }
}
