/*
 * Extends ICommand with a BeginExecute event that carries an IRxAsyncOperation.
 */
using Zalritia.Common;
using System;
using System.Windows.Input;

namespace Scene.Mvvm.Commands
{
     public interface IAsyncCommand : ICommand
     {
          event Action<IRxAsyncOperation> BeginExecute;
     }
}
