/*
 * Shared enums for view transitions, popup kinds, alert icons and results, and predefined URLs,
 * plus a progress popup whose message can be set.
 */
namespace Scene.Mvvm.View
{
     public enum ViewTransition
     {
          None, FadeIn
     }

     public enum PopupType
     {
          Dialog,
          NoTitle,
          Progress,
     }

     public enum AlertDialogIcon
     {
          None, Info, Warning, Error
     }

     public enum AlertDialogResult
     {
          Button1, Button2, Button3,
          /// <summary>
          /// Canceled is set to 3 explicitly, after Button1 to Button3 take 0 to 2, so it never
          /// equals a button value.
          /// </summary>
          Canceled = 3
     }

     public interface IProgressPopupWithMessage : System.IDisposable
     {
          void SetMessage(string message);
     }

     public enum PredefinedUrls
     {
          ForgetPassword,
          NewAccount,
          AboutPremiumPlan,
          ModifyAccount,
          AppUpdate,
          Help,
          ActivationCode
     }
}
