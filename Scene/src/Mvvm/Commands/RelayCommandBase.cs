using System;
using System.Windows.Input;
using Zalritia.Common;

namespace Scene.Mvvm.Commands
{
    /// <summary>
    /// The base class for the relay commands...
    /// </summary>
    public abstract class RelayCommandBase
    {
        /// <summary>
        /// This causes the command manager to requery whether commands can execute.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A delegate is usable unless null, or its target is disposed or has input blocked; static
        /// methods have no target and always pass.
        /// </summary>
        internal static bool IsValid(Delegate d)
        {
            if (d == null)
            {
                return false;
            }

            if (d.Method.IsStatic)
            {
                return true;
            }

            // Targets that implement neither interface always pass.
            var vm = d.Target as ISupportDisposed;
            if (vm != null && vm.IsDisposed)
            {
                return false;
            }

            var uo = d.Target as ISupportBlockInput;
            if (uo != null && uo.IsInputBlocked)
            {
                return false;
            }

            return true;
        }
    }
}
