/*
 * Hosts one flow inside a popup obtained from a parent host and ties the flow's life to the
 * popup's. An int status moves from Initializing to Started in Start, and to Stopped on close or
 * Dispose, using compare-exchange so each transition happens once. Subclasses supply the flow and
 * its first view through StartFlow and clean up through OnStopped.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Zalritia.Common.Util;
using Scene.Mvvm.View;

namespace Scene.Mvvm.Flow
{
    public abstract class PopupFlowBase<TFlow> : StandAloneFlowHost<IPopupViewContainer>, IDisposable
        where TFlow : class, IFlow
    {
        /// <summary>
        /// Status values held in _status; Stopped is final, so a closed or disposed popup cannot be
        /// started again.
        /// </summary>
        private const int Initializing = 0;
        private const int Started = 1;
        private const int Stopped = 2;

        private TFlow _flow;
        private int _status;

        protected abstract TFlow StartFlow(out UIElement view);

        protected abstract void OnStopped(TFlow flow);

        public PopupFlowBase(IFlowHost host, bool resizable)
            : this(host, resizable, PopupType.Dialog)
        {
        }


        public PopupFlowBase(IFlowHost host, bool resizable, PopupType type)
            : base(host.Context, host.BeginPopup(type))
        {
            ViewContainer.IsResizable = resizable;
            ViewContainer.Closed += OnClosed;
        }

        public TFlow Flow
        {
            get { return _flow; }
        }

        public bool IsStarted
        {
            get { return _status == Started; }
        }

        public void Start()
        {
            // Only the first call succeeds; a second Start, or one after close, throws. Status
            // becomes Started before StartFlow runs.
            if (Interlocked.CompareExchange(ref _status, Started, Initializing) != Initializing)
            {
                throw new InvalidOperationException("Started");
            }

            UIElement view;
            _flow = StartFlow(out view);
            ViewContainer.Add(view, ViewTransition.None, null);
            ViewContainer.Show();
        }

        protected virtual void OnClosed()
        {
            Interlocked.Exchange(ref _status, Stopped);
            // Takes the flow out atomically, so OnStopped and disposal run at most once even if
            // closing is signalled more than once.
            TFlow flow = Interlocked.Exchange(ref _flow, null);
            if (flow != null)
            {
                OnStopped(flow);
                RxTypeUtil.SafeDispose(flow);
            }
        }

        public void Dispose()
        {
            // Closes only a started popup; a never-started instance is left as is and its status
            // stays Initializing.
            if (Interlocked.CompareExchange(ref _status, Stopped, Started) == Started)
            {
                ViewContainer.Close();
            }
        }

        public void Dump(TextWriter w, string indent)
        {
            if (_flow != null)
            {
                _flow.Dump(w, indent);
            }
        }
    }
}
