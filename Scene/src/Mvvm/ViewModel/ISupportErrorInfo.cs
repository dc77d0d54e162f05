/*
 * Holds error messages, either general or keyed by name, which can be cleared and queried.
 */
using System.ComponentModel;

namespace Scene.Mvvm.ViewModel
{
     public interface ISupportErrorInfo
     {
          IDataErrorInfo ErrorInfo { get; }
          void SetError(string errorMessage);
          void SetError(string name, string errorMessage);
          void ClearErrors();
          bool HasError { get; }
     }
}
