/*
 * Holds a WizardBaseDialog's wizard pages as a typed CollectionBase. Each insert and each removal,
 * whether it comes through Add, AddRange, Insert, Remove or the base class's RemoveAt and Clear,
 * reaches the dialog through the completion hooks, which pass along the affected index.
 * IsActivePage compares a page with the entry at the dialog's current PageIndex.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Console.Controls.Wizard
{
    using Dialogs;

    public class WizardPageCollection : CollectionBase
    {
        #region Construction --------------------------------------------------------------------
        private WizardBaseDialog _parent;

        /// <summary>
        /// parent may be null; the collection still works, but it sends no notifications and never
        /// reports an active page.
        /// </summary>
        public WizardPageCollection(WizardBaseDialog parent)
        {
            _parent = parent;
        }
        #endregion

        #region Public Properties ----------------------------------
        public WizardBaseDialog Parent
        {
            get { return _parent; }
        }

        public WizardPage this[int index]
        {
            get { return (WizardPage)this.List[index]; }
            // Replacing an entry through this setter raises neither the insert hook nor the remove
            // hook, so the parent is not told.
            set { this.List[index] = value; }
        }
        #endregion

        #region Public Methods --------------------------------------
        public int Add(WizardPage value)
        {
            // Return the index of the newly added wizard page
            int index = this.List.Add(value);

            return index;
        }

        /// <summary>
        /// Pages are added one at a time, so the parent receives one OnPageInserted per page, in
        /// array order.
        /// </summary>
        public void AddRange(WizardPage[] pages)
        {
            foreach (WizardPage page in pages)
                Add(page);
        }

        public int IndexOf(WizardPage value)
        {
            return this.List.IndexOf(value);
        }

        public void Insert(int index, WizardPage value)
        {
            this.List.Insert(index, value);
        }

        public void Remove(WizardPage value)
        {
            this.List.Remove(value);
        }

        public bool Contains(WizardPage value)
        {
            return this.List.Contains(value);
        }

        /// <summary>
        /// Returns false when there is no parent or the collection is empty. A negative PageIndex
        /// means no page is active.
        /// </summary>
        public bool IsActivePage(WizardPage value)
        {
            if ((_parent == null) || (Count == 0))
                return false;

            int pageIndex = _parent.PageIndex;
            return ((0 <= pageIndex) && (this[pageIndex] == value));
        }
        #endregion

        #region Overrides -------------------------------------------
        /// <summary>
        /// CollectionBase calls this after the item is already in the list, so the parent sees the
        /// page at index.
        /// </summary>
        protected override void OnInsertComplete(int index, object value)
        {
            base.OnInsertComplete(index, value);

            if (_parent != null)
                _parent.OnPageInserted(index);
        }

        /// <summary>
        /// Runs after the item has left the list; index is the position it held.
        /// </summary>
        protected override void OnRemoveComplete(int index, object value)
        {
            base.OnRemoveComplete(index, value);

            if (_parent != null)
                _parent.OnPageRemoved(index);
        }
        #endregion
    }
}
