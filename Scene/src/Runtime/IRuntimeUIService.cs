/*
 * Shows a WPF message box, with the chosen button delivered through the returned asynchronous
 * operation.
 */
using System.Windows;
using Zalritia.Common;
using System.Windows.Controls;

namespace Scene.Runtime {
    public interface IRuntimeUIService {
        IRxAsyncOperation<MessageBoxResult> ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
    }
}
