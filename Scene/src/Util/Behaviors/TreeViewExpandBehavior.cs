/*
 * Attached to a TreeView, expands the tree along a path of data items given in SelectedItems and
 * selects the last one, even though the nested TreeViewItem containers may not exist yet. The path
 * is walked once, either when SelectedItems is set or when the tree loads. A single enumerator is
 * shared by every level: each level looks up the container for the current item, expands it and
 * recurses into it. Where a level's containers are still being generated, a StatusChangedListener
 * waits for the generator to finish and resumes the walk with the same enumerator. Each resumed
 * step can be deferred by Delay through DispatchOrExecute, which keeps at most one step pending.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;
using Zalritia.Common;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;

namespace Scene.Util.Behaviors
{
    /// <summary>
    /// ツリーが展開されていない状態で指定アイテムを選択します。
    /// </summary>
    public class TreeViewExpandBehavior : Behavior<TreeView>
    {

        /// <summary>
        /// Ordered path of data items from a root item down to the item to reveal, e.g. [root,
        /// child, leaf]. The change callback starts the walk, but only the first non-null value
        /// seen while attached to a tree is used, because _initialized is never reset.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IEnumerable), typeof(TreeViewExpandBehavior),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (c, e) => { var inst = c as TreeViewExpandBehavior; if (inst != null) inst.select(); })
                );

        /// <summary>
        /// When true (the default), the last item of the path is selected after its ancestors are
        /// expanded; when false the path is only expanded.
        /// </summary>
        public static readonly DependencyProperty IsSelectProperty =
            DependencyProperty.Register("IsSelect", typeof(bool), typeof(TreeViewExpandBehavior),
                new FrameworkPropertyMetadata(true)
                );

        /// <summary>
        /// Delay passed to UIExecutors.Schedule before each expansion step; zero or the default -1
        /// runs each step immediately on the calling thread.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
            DependencyProperty.Register("Delay", typeof(int), typeof(TreeViewExpandBehavior),
                new FrameworkPropertyMetadata(-1)
            );

        private TreeView _target;

        /// <summary>
        /// Set once a walk starts, so later SelectedItems changes and Loaded events do not restart
        /// it.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Pending delayed step; the scheduled callback treats a null value here as cancelled.
        /// </summary>
        private ICancelable _scheduleOp;

        private static ILogger _log;


        public IEnumerable SelectedItems
        {
            get { return (IEnumerable)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        public bool IsSelect
        {
            get { return (bool)GetValue(IsSelectProperty); }
            set { SetValue(IsSelectProperty, value); }
        }

        public int Delay
        {
            get { return (int)GetValue(DelayProperty); }
            set { SetValue(DelayProperty, value); }
        }


        protected override void OnAttached()
        {
            base.OnAttached();
            _target = this.AssociatedObject;
            if (_target == null) return;

            _target.Loaded += onLoaded;
            _target.Unloaded += onUnloaded;
        }


        /// <summary>
        /// Cancels a pending delayed step and drops both the Loaded and Unloaded handlers, so a
        /// later reload of the tree no longer calls select through Loaded.
        /// </summary>
        void onUnloaded(object sender, RoutedEventArgs e) {

            _scheduleOp = RxTypeUtil.SafeCancel(_scheduleOp);

            _target.Loaded -= onLoaded;
            _target.Unloaded -= onUnloaded;
        }

        /// <summary>
        /// Covers the case where SelectedItems was set before the behavior had a tree; select
        /// returns false at once if a walk has already begun.
        /// </summary>
        void onLoaded(object sender, RoutedEventArgs e)
        {
            select();
        }


        /// <summary>
        /// Returns true when a walk was started or the path is empty, and false when a walk already
        /// began, no tree is attached or no path is set. An empty sequence still sets _initialized,
        /// so nothing further happens for this behavior.
        /// </summary>
        private bool select()
        {
            if (_initialized || _target == null) {
                return false;
            }
            var llSource = SelectedItems;
            if (llSource == null) {
                return false;
            }
            _initialized = true;

            // The enumerator is positioned on the first item here and then shared by every level
            // of the walk, including resumed ones, so it must not be reset or advanced anywhere
            // else.
            var itr = llSource.GetEnumerator();
            if (itr.MoveNext()) {
                DispatchOrExecute(() => expand(_target, itr));
            }
            return true;
        }

        /// <summary>
        /// With a positive Delay, each call cancels the previous pending step before scheduling the
        /// new one, so only the most recent request runs.
        /// </summary>
        protected void DispatchOrExecute(Action action) {
            if (Delay > 0) {
                // 入力からの追加要求については上書き実行。
                _scheduleOp = RxTypeUtil.SafeCancel(_scheduleOp);

                _scheduleOp = UIExecutors.Schedule(() => {
                    if (_scheduleOp == null) {
                        // Task was cancelled.
                        return;
                    }
                    // Cleared before running, so a later DispatchOrExecute or unload does not try
                    // to cancel a step that has already run.
                    _scheduleOp = null;

                    action();
                }, Delay);
                return; // --->
            }
            action();
        }

        /// <summary>
        /// Handles one level: the enumerator's Current is the item expected among control's items.
        /// Trace for [root, child, leaf]: the tree finds root's container, advances to child,
        /// expands root and recurses into it; that level finds child's container, advances to leaf,
        /// expands child and recurses; leaf's container has no next item, so it is selected. If the
        /// item has no generated container, the walk stops silently.
        /// </summary>
        private void expand(ItemsControl control, IEnumerator itr) {
            if (control == null) {
                return;
            }
            var generator = control.ItemContainerGenerator;
            if (generator == null) {
                return;
            }

            var current = default(object);
            try {
                // Reading Current can throw if the enumerator is no longer valid, e.g. the source
                // collection changed while a step was pending; the walk then ends with an info
                // log.
                current = itr.Current;
            }
            catch (Exception ex) {
                LogUtil.Info(Log, ex, "Current disposed??");
                return;
            }

            switch (generator.Status) {
                case GeneratorStatus.ContainersGenerated: {
                    var container = generator.ContainerFromItem(current) as TreeViewItem;
                    if (container != null) {
                        if (itr.MoveNext()) {
                            // The recursive call may find the child's containers not generated yet
                            // and will then wait for them through a listener.
                            container.IsExpanded = true;
                            expand(container, itr);
                        }
                        else {
                            if (IsSelect) {
                                container.IsSelected = true;
                            }
                        }
                    }
                    break;
                }

                // Containers are not ready yet, so a listener resumes this same level later. Any
                // other status, such as Error, ends the walk.
                case GeneratorStatus.NotStarted:
                case GeneratorStatus.GeneratingContainers:
                    (new StatusChangedListener(this, control, itr)).Attach();
                    break;
            }
        }


        protected override void OnDetaching()
        {
            detach();
            base.OnDetaching();
        }


        /// <summary>
        /// Only the Loaded handler is removed here.
        /// </summary>
        private void detach()
        {
            if (_target != null)
            {
                _target.Loaded -= onLoaded;
            }
        }

        /// <summary>
        /// Created lazily; CompareExchange keeps whichever logger was stored first if two threads
        /// race, and the other one is discarded.
        /// </summary>
        internal static ILogger Log {
            get {
                if (_log == null) {
                    Interlocked.CompareExchange(ref _log, LoggerFactory.GetLogger(typeof (TreeViewExpandBehavior)), null);
                }
                return _log;
            }
        }

        /// <summary>
        /// Propertyが評価されてからオブジェクト参照を取得できたり、エレメントが生成されているとは限りません。
        /// </summary>
        private class StatusChangedListener {
            private readonly TreeViewExpandBehavior _owner;
            private readonly ItemsControl _control;
            private readonly IEnumerator _iterator;
            /// <summary>
            /// The generator being watched; null means the listener is not subscribed, which turns
            /// detach and status handling into no-ops.
            /// </summary>
            private ItemContainerGenerator _container;

            public StatusChangedListener(TreeViewExpandBehavior owner, ItemsControl control, IEnumerator iterator) {
                _owner = owner;
                _control = control;
                _iterator = iterator;
            }

            /// <summary>
            /// Subscribes to the control's generator and to Unloaded; the generator's event holds
            /// the only reference to this listener until detach. A null generator means nothing is
            /// awaited and the walk ends at this level.
            /// </summary>
            public void Attach() {
                _container = _control.ItemContainerGenerator;
                if (_container == null) {
                    return;
                }

                _container.StatusChanged += OnStatusChanged;
                _control.Unloaded += OnUnloaded;
            }

            /// <summary>
            /// If the control unloads before its containers are ready, the listener unsubscribes
            /// and the walk ends at this level.
            /// </summary>
            void OnUnloaded(object sender, RoutedEventArgs e) {
                detach();
            }

            /// <summary>
            /// Only ContainersGenerated matters. Detach comes first so this listener resumes the
            /// walk at most once, and then the same level is retried through the owner's delay
            /// logic.
            /// </summary>
            private void OnStatusChanged(object sender, EventArgs e) {
                if (_container == null) {
                    return;
                }

                switch (_container.Status) {
                    case GeneratorStatus.ContainersGenerated:
                        detach();
                        _owner.DispatchOrExecute(()=>_owner.expand(_control, _iterator));
                        break;
                }
            }

            private void detach() {
                if (_container == null) {
                    return;
                }

                _container.StatusChanged -= OnStatusChanged;
                _control.Unloaded -= OnUnloaded;
                _container = null;
            }
        }
    }
}
