/*
 * Holds a lazily built tree of folder view models, each with a three-state check box. A subclass's
 * PopulateChildren creates the children the first time Children is read or the folder's check
 * changes, and AddChild links each child to its Parent. Setting IsChecked pushes the new state
 * down to every descendant and then fixes the ancestors. A newly checked folder checks each
 * ancestor without pushing down again, while an unchecked folder makes its ancestors recompute
 * their mixed state. IsCheckedOrMixed combines both flags into one value for binding.
 */
using System;
using System.Collections.Generic;
using Scene.Mvvm.ViewModel;
using Scene.Model.UI.Util;

namespace Scene.ViewModels.Common.Folder
{
    public abstract class UIFolderModelBase : ViewModelBase, IUIFolderModel
    {
        // IUIFolderModel

        private readonly IList<UIFolderModelBase> _children;
        /// <summary>
        /// Wrapper built once over _children and returned by Children, typed as IUIFolderModel.
        /// This class changes the underlying list only through AddChild, RemoveChild and
        /// ClearChildren.
        /// </summary>
        private readonly ReadOnlyListWrapper<UIFolderModelBase, IUIFolderModel> _childrenReadOnly;

        protected string _name;
        private bool _selected;
        private bool _expanded;
        /// <summary>
        /// Set right after PopulateChildren runs and cleared only by ClearChildren(true). It guards
        /// lazy population.
        /// </summary>
        private bool _childrenPopulated;
        /// <summary>
        /// True when the children's check states disagree with this folder's or some child is
        /// itself mixed; see CalcMixed.
        /// </summary>
        private bool _mixed;
        private bool _checked;

        /// <summary>
        /// Runs once until ClearChildren(true) resets the populated flag. Implementations create
        /// the children and add them with AddChild.
        /// </summary>
        protected abstract void PopulateChildren();

        protected UIFolderModelBase()
        {
            _children = new List<UIFolderModelBase>();
            _childrenReadOnly = new
                ReadOnlyListWrapper<UIFolderModelBase, IUIFolderModel>(_children);
        }

        public string Name
        {
            get { return _name; }
            set
            {
                Set(() => Name, ref _name, value);
            }
        }

        public virtual bool IsSelected
        {
            get { return _selected; }
            set
            {
                Set(() => IsSelected, ref _selected, value);
            }
        }

        public virtual bool IsExpanded
        {
            get { return _expanded; }
            set
            {
                Set(() => IsExpanded, ref _expanded, value);
            }
        }

        public bool IsChildrenPopulated
        {
            get { return _childrenPopulated; }
            private set
            {                
                Set(() => IsChildrenPopulated, ref _childrenPopulated, value);
            }
        }

        /// <summary>
        /// When Set reports a change, IsCheckedOrMixed is announced too, because its value depends
        /// on this flag.
        /// </summary>
        protected bool IsMixed
        {
            get { return _mixed; }
            set
            {
                if (Set(() => IsMixed, ref _mixed, value))
                    NotifyPropertyChanged(() => IsCheckedOrMixed);
            }
        }

        /// <summary>
        /// Recomputes this folder's mixed flag. Only when the flag changed and refreshParent is
        /// true does it repeat at the parent, so the walk up stops at the first ancestor whose flag
        /// stays the same.
        /// </summary>
        protected virtual void RefreshMixed(bool refreshParent)
        {
            bool v = CalcMixed();

            if (IsMixed != v)
            {
                IsMixed = v;

                if (refreshParent && Parent != null)
                    Parent.RefreshMixed(refreshParent);
            }
        }

        /// <summary>
        /// Returns true if any child is mixed, if any child's check differs from this folder's, or
        /// if checked and unchecked children both appear. Example: a checked folder with children
        /// [checked, unchecked] reaches the second child, sees IsChecked true and returns true. A
        /// folder with no children returns false.
        /// </summary>
        protected virtual bool CalcMixed()
        {
            bool mixed = false;
            bool prevChecked = false;
            bool prevUnchecked = false;

            foreach (var child in _children)
            {
                if (child.IsMixed)
                {
                    mixed = true;
                    break;
                }
                else if (child.IsChecked)
                {
                    if (! IsChecked)
                    {
                        mixed = true;
                        break;
                    }

                    if (prevUnchecked)
                    {
                        mixed = true;
                        break;
                    }

                    prevChecked = true;
                }
                else
                {
                    if (IsChecked)
                    {
                        mixed = true;
                        break;
                    }

                    if (prevChecked)
                    {
                        mixed = true;
                        break;
                    }

                    prevUnchecked = true;
                }
            }

            return mixed;
        }

        public bool IsChecked
        {
            get { return _checked; }
            set
            {
                SetChecked(value, true);
            }
        }

        /// <summary>
        /// With updateOp false the flag is only stored, as during construction and population, and
        /// nothing propagates. With true, OnCheckedChanged also runs when the value changed.
        /// Returns whether it changed.
        /// </summary>
        internal bool SetChecked(bool check, bool updateOp)
        {
            // The root can never be unchecked by a propagating request; such a request returns
            // false and changes nothing.
            if (Parent == null && ! check && updateOp)
                return false;

            bool r = Set(() => IsChecked, ref _checked, check);
            if (r)
            {
                if (updateOp)
                    OnCheckedChanged();
            }

            return r;
        } 

        // note: This method is called on newly checked leaf folders programatically.

        protected virtual void ensureChecked()
        {
            if (! IsChecked)
            {
                // updateOp false: an ancestor checked because one child became checked must not
                // push that check down onto its other children.
                SetChecked(true, false);
                // SetChecked does not announce IsCheckedOrMixed, so it is raised here for the
                // newly checked ancestor.
                NotifyPropertyChanged(() => IsCheckedOrMixed);
            }

            // The ancestor may now be mixed, for example checked with some unchecked children. It
            // is refreshed without climbing, because the recursion below visits every ancestor
            // anyway.
            RefreshMixed(false);

            if (Parent != null)
                Parent.ensureChecked();
        }

        /// <summary>
        /// Runs after a propagating change of IsChecked. Children must be populated first so the
        /// new state reaches them. Each child's IsChecked setter runs this same method, so the
        /// state spreads through every descendant.
        /// </summary>
        protected virtual void OnCheckedChanged()
        {
            // checked state propagates down to all descendants
            ensureChildrenPopulated();
            foreach (var folder in _children)
                folder.IsChecked = IsChecked;

            // After a uniform push down, this folder cannot be mixed.
            IsMixed = false;

            // note: mixed state propagates up to all parents
            // Walk one more time in situations like newly scanned folders,
            // and keep the tristate consistent.
            if (Parent != null)
            {
                // Checking climbs through ensureChecked so that every ancestor becomes checked.
                // Unchecking leaves the ancestors' checks alone and only recalculates their mixed
                // flags up the chain.
                if (IsChecked)
                    Parent.ensureChecked();
                else
                    Parent.RefreshMixed(true);
            }

            NotifyPropertyChanged(() => IsCheckedOrMixed);

            // hacks, but needed in case the order of events are messed up and
            // [root and all children are unchecked] before [children are populated].
            NotifyPropertyChanged(() => Children);
        }

        /// <summary>
        /// Null when mixed, otherwise IsChecked: the three-state value for a check box. Example: a
        /// checked folder with the mixed flag set gives null.
        /// </summary>
        public bool? IsCheckedOrMixed
        {
            get { return IsMixed ? (bool?)null : IsChecked; }
        }

        // children

        public IList<IUIFolderModel> Children
        {
            get
            {
                // The first read populates the children.
                ensureChildrenPopulated();

                return _childrenReadOnly;
            }
        }

        private void ensureChildrenPopulated()
        {
            if (! IsChildrenPopulated)
            {
                PopulateChildren();
                // The flag is set before OnChildrenPopulated, so hooks that read Children do not
                // populate again. If PopulateChildren throws, the flag stays false and the next
                // access tries again.
                IsChildrenPopulated = true;
                OnChildrenPopulated();
            }
        }

        protected virtual void OnChildrenPopulated()
        {
            // Force re-calc through all descendants
            RefreshMixed(true);
        }

        /// <summary>
        /// A folder can have only one parent. Adding a child that already has one throws
        /// ArgumentException naming both.
        /// </summary>
        protected void AddChild(UIFolderModelBase child)
        {
            if (child.Parent != null)
                throw new ArgumentException(child + " is belonging to " + child.Parent);

            child.Parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Ignored when the child belongs to another parent or to none.
        /// </summary>
        protected void RemoveChild(UIFolderModelBase child)
        {
            if (! ReferenceEquals(child.Parent, this))
                return;

            child.Parent = null;
            _children.Remove(child);
        }

        /// <summary>
        /// Detaches each child, skipping null entries, and empties the list. With resetPopulated
        /// true the next read of Children calls PopulateChildren again; otherwise the folder stays
        /// empty.
        /// </summary>
        protected void ClearChildren(bool resetPopulated)
        {
            foreach (var child in _children)
            {
                if (child == null)
                    continue;

                child.Parent = null;
            }

            _children.Clear();

            if (resetPopulated)
                IsChildrenPopulated = false;
        }

        /// <summary>
        /// Null for the root. It is set only by AddChild and cleared by RemoveChild and
        /// ClearChildren. The root rule in SetChecked depends on it.
        /// </summary>
        protected UIFolderModelBase Parent
        {
            get;
            private set;
        }

        public override string ToString()
        {
            // mixed= prints true when IsCheckedOrMixed is null.
            return GetType().Name + "[" + Name + ", checked=" + IsChecked + ", mixed=" + (! IsCheckedOrMixed.HasValue) + "]";
        }
    }
}
