/*
 * Models one row of a tree browser as a node that WPF binds to through property-change
 * notifications and that native code reaches through a GCHandle-based integer handle. Each node
 * keeps its children, parent, depth and position among siblings, and keeps a running count of the
 * rows visible beneath it. Expanding, collapsing, adding and removing children adjust that count
 * and pass the difference up through expanded ancestors to the root, which is told through
 * CountChanged. Flat-index lookups use these counts to map between a node and its row number
 * without walking the whole tree. During a search, nodes are first marked filtered; matches then
 * unfilter themselves and expand and unfilter their ancestors, and EndSearch restores filtering
 * and the expansion remembered from outside the search. Mouse, expansion and rename activity is
 * forwarded to the BrowserEvents sink reached through BrowserUtil.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using AdUiaSupport.Uia;

namespace Autodesk.Inventor.UIModel.Browser
{
    /// <summary>
    /// Flags are packed into one 16-bit field, so each boolean property below reads and writes a
    /// single bit and raises its own notification only when that bit actually flips.
    /// </summary>
    [UiaElementSerializationVisibility(UiaElementSerializationVisibility.LimitedListOfProperties)]
    public class InvBrowserEntry : INotifyPropertyChanged, INativeConnection
    {
        /// <summary>
        /// Each mask is a distinct bit of _BooleanAttributes. MASK_EXPANDED is the expansion
        /// currently shown, while MASK_SOLID_EXPANDED records the value last requested outside a
        /// search so that EndSearch can put it back.
        /// </summary>
        private const UInt16 MASK_EXPANDED = 0x0001;
        /// <summary>
        /// MASK_DUMMY marks a placeholder for children that have not been loaded yet; see
        /// HasDummyChild and _Fire_Expanded.
        /// </summary>
        private const UInt16 MASK_DUMMY = 0x0002;
        private const UInt16 MASK_SOLID_EXPANDED = 0x0004;
        private const UInt16 MASK_FILTERED = 0x0008;
        private const UInt16 MASK_EXTRAINFO = 0x0010;
        private const UInt16 MASK_SELECT = 0x0020;
        private const UInt16 MASK_HAS_ASSOCIATED_CHILDREN = 0x0040;
        private const UInt16 MASK_EDIT_SCOPE_ENABLED = 0x0080;
        private const UInt16 MASK_EDIT_SCOPE_MEMBER = 0x0100;
        private const UInt16 MASK_EDIT_SCOPE_GLOBAL = 0x0200;

        private InvBrowserRoot _Root;
        private InvBrowserEntry _Parent;
        private ObservableCollection<InvBrowserEntry> _Items;

        /// <summary>
        /// Direct children that are currently expanded, kept in the order they expanded and sorted
        /// by SiblingIndex only when a flat-index lookup needs it; it becomes null when
        /// OnChildExpandChanged removes the last one.
        /// </summary>
        private List<InvBrowserEntry> _ExpandedChildren;

        /// <summary>
        /// Rows shown beneath this node when it is expanded: one per child plus the counts of those
        /// children that are expanded. A child's count is folded into its parent only while that
        /// child is expanded.
        /// </summary>
        private int _VisibleDescendantCount;
        private UInt16 _BooleanAttributes;
        /// <summary>
        /// Position in the parent's Items, kept in step by the add and remove helpers, which shift
        /// later siblings by one.
        /// </summary>
        private int _SiblingIndex;
        private UInt16 _NodeDepth;
        private HashSet<string> _ExtraInformationSet;
        /// <summary>
        /// Highest-indexed child that is not filtered, or null; the LastChildArray of every
        /// descendant depends on it.
        /// </summary>
        private InvBrowserEntry _LastUnfilteredChild;
        private string _Text;
        /// <summary>
        /// The icon and brush indexes below hold values converted by Global, not native indexes,
        /// and stay at UInt16.MaxValue until a setter stores one.
        /// </summary>
        private UInt16 mImageIndex = UInt16.MaxValue;
        private UInt16 mFirstStateIcon = UInt16.MaxValue;
        private UInt16 mSecondStateIcon = UInt16.MaxValue;
        private Visibility mLayerVisible = Visibility.Collapsed;
        private UInt16 mLayerIndex = UInt16.MaxValue;
        private UInt16 mForegroundIndex = UInt16.MaxValue;
        private UInt16 mBackgroundIndex = UInt16.MaxValue;
        private UInt32 mFontStyle;
        /// <summary>
        /// Allocated in the constructor and freed by Dispose; as a normal GCHandle it keeps this
        /// entry reachable until it is freed.
        /// </summary>
        private GCHandle _Handle;
        /// <summary>
        /// Selection state captured at left-button-down, before the click changes it, so that
        /// button-up can recognise a click on an entry that was already selected.
        /// </summary>
        private bool _WasSelected;
        private InvBrowserSearchResult _SearchResult;
        private bool _HasChildSearchResult;

        /// <summary>
        /// Every entry starts with HasAssociatedChildren set and with a live handle, so Dispose
        /// must be called to release the handle.
        /// </summary>
        public InvBrowserEntry(InvBrowserRoot root, bool bFireEvent)
        {
            _Root = root;
            _Items = new ObservableCollection<InvBrowserEntry>();
            HasAssociatedChildren = true;
            _CreateHandle();
        }

        public void Dispose()
        {
            _DestroyHandle();
        }

        public InvBrowserRoot BrowserRoot
        {
            get { return _Root; }
        }

        public InvBrowserEntry Parent
        {
            get { return _Parent; }
            set
            {
                _Parent = value;
                // Depth is copied once from the parent's depth at assignment and written to the
                // field directly, so no NodeDepth notification is raised; a root is depth 0 and
                // its children are depth 1.
                _NodeDepth = _Parent == null ? (UInt16)0 : (UInt16)(_Parent.NodeDepth + 1);
            }
        }

        public bool IsRoot
        {
            get { return _Parent == null; }
        }

        #region Boolean attributes

        private bool _GetBooleanAttribute(UInt16 mask)
        {
            return (_BooleanAttributes & mask) != 0;
        }

        /// <summary>
        /// Clearing ANDs with the complement of the mask, so only that bit changes; e.g. clearing
        /// 0x0020 from 0x0061 leaves 0x0041.
        /// </summary>
        private void _SetBooleanAttribute(UInt16 mask, bool bSet)
        {
            if (bSet)
                _BooleanAttributes |= mask;
            else
                _BooleanAttributes &= (UInt16)(~mask);
        }

        #region Extra Information

        public bool IsExtraInformationEnabled
        {
            get
            {
                return _GetBooleanAttribute(MASK_EXTRAINFO);
            }
            set
            {
                // The early return keeps listeners from hearing a change when the flag is set to
                // its current value; the edit-scope flags below follow the same pattern.
                if (_GetBooleanAttribute(MASK_EXTRAINFO) == value) return;
                _SetBooleanAttribute(MASK_EXTRAINFO, value);
                _NotifyPropertyChanged("IsExtraInformationEnabled");
            }
        }

        public string ExtraInformation
        {
            get
            {
                // Entries are joined with newlines in the set's enumeration order and the trailing
                // newline is cut, so a set holding "a" and "b" yields the two strings on separate
                // lines. With the flag off or no set at all, the result is empty.
                if (_GetBooleanAttribute(MASK_EXTRAINFO) && (_ExtraInformationSet != null))
                {
                    string info = "";
                    foreach (string entry in _ExtraInformationSet)
                    {
                        info += (entry + "\n");
                    }
                    if (info.Length >= 1)
                        return info.Substring(0, info.Length - 1);
                }
                return "";
            }
            set
            {
                // Setting adds to the set instead of replacing it, and a value already present is
                // ignored with no notification. The set is only emptied by StartSearch and
                // EndSearch.
                if (_ExtraInformationSet != null && _ExtraInformationSet.Contains(value))
                    return;
                if (_ExtraInformationSet == null) _ExtraInformationSet = new HashSet<string>();
                _ExtraInformationSet.Add(value);
                _NotifyPropertyChanged("ExtraInformation");
            }
        }

        #endregion // Extra Information

        #region EditScope

        public bool IsEditScopeEnabledDisplayed
        {
            get
            {
                return _GetBooleanAttribute(MASK_EDIT_SCOPE_ENABLED);
            }
            set
            {
                if (_GetBooleanAttribute(MASK_EDIT_SCOPE_ENABLED) == value) return;
                _SetBooleanAttribute(MASK_EDIT_SCOPE_ENABLED, value);
                _NotifyPropertyChanged("IsEditScopeEnabledDisplayed");
            }
        }

        public bool IsEditScopeMemberDisplayed
        {
            get
            {
                return _GetBooleanAttribute(MASK_EDIT_SCOPE_MEMBER);
            }
            set
            {
                if (_GetBooleanAttribute(MASK_EDIT_SCOPE_MEMBER) == value) return;
                _SetBooleanAttribute(MASK_EDIT_SCOPE_MEMBER, value);
                _NotifyPropertyChanged("IsEditScopeMemberDisplayed");
            }
        }


        public bool IsEditScopeGlobalDisplayed
        {
            get
            {
                return _GetBooleanAttribute(MASK_EDIT_SCOPE_GLOBAL);
            }
            set
            {
                if (_GetBooleanAttribute(MASK_EDIT_SCOPE_GLOBAL) == value) return;
                _SetBooleanAttribute(MASK_EDIT_SCOPE_GLOBAL, value);
                _NotifyPropertyChanged("IsEditScopeGlobalDisplayed");
            }
        }

        #endregion // Scope Editing


        /// <summary>
        /// Determines if the entry is expanded or not.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                // Nodes without associated children always read as collapsed, whatever the stored
                // bit says.
                if (!HasAssociatedChildren) return false;
                return _GetBooleanAttribute(MASK_EXPANDED);
            }

            set
            {
                if (_GetBooleanAttribute(MASK_EXPANDED) == value || !HasAssociatedChildren) return;

                // Outside a search the requested state is remembered even if the expansion is
                // refused just below, so EndSearch can restore the user's choice rather than what
                // the search forced.
                if (!BrowserRoot.IsInSearch)
                    _SetBooleanAttribute(MASK_SOLID_EXPANDED, value);

                // HasChildren also counts a dummy child, so a node holding only a placeholder can
                // still expand.
                if (value && !HasChildren)
                    // It has nothing, so expansion sign shouldn't be displayed.
                    return;

                // The bit is set before the parent is told, because OnChildExpandChanged reads
                // child.IsExpanded to decide whether to add or subtract this node's rows.
                _SetBooleanAttribute(MASK_EXPANDED, value);
                if (Parent != null) Parent.OnChildExpandChanged(this);
                if (!IsRoot)
                {
                    // This runs after the parent's count already includes this node, so any
                    // children the handler adds through AddChild raise the count of an expanded
                    // node, and their rows reach the ancestors.
                    _Fire_Expanded(value);
                }
                // Scrolling happens only when every ancestor is expanded, so the new rows are
                // actually part of the visible list.
                if (value && IsInExpandedPath)
                {
                    BrowserRoot.UI.ScrollExpansionIntoView(this);
                }

                _NotifyPropertyChanged("IsExpanded");
            }
        }

        public bool IsPreselection
        {
            get
            {
                // Preselection membership lives in the root rather than in a flag on the entry, so
                // both getter and setter go through BrowserRoot.
                return BrowserRoot.IsPreselection(this);
            }
            set
            {
                if (BrowserRoot.IsPreselection(this) == value) return;

                if (value)  BrowserRoot.AddPreselection(this);
                else        BrowserRoot.RemovePreselection(this);

                _NotifyPropertyChanged("IsPreselection");
            }
        }

        [UiaElementSerializationVisibility(UiaElementSerializationVisibility.EntireContent)]
        public bool IsSelected
        {
            get
            {
                return _GetBooleanAttribute(MASK_SELECT);
            }
            set
            {
                if (_GetBooleanAttribute(MASK_SELECT) == value) return;
                _SetBooleanAttribute(MASK_SELECT, value);
                _NotifyPropertyChanged("IsSelected");
            }
        }
        #endregion // Boolean attributes
        #region Children

        /// <summary>
        /// Keeps _ExpandedChildren and this node's count in step with a child's expansion.
        /// Expanding adds the child's rows; e.g. a child with 4 visible descendants raises this
        /// count by 4. Collapsing subtracts them only if the child was registered, so a repeated
        /// collapse changes nothing.
        /// </summary>
        public void OnChildExpandChanged(InvBrowserEntry child)
        {
            if (ChildCount == 0)
                throw new Exception("Children can't expand if there are no children");

            if (child.IsExpanded)
            {
                if (_ExpandedChildren == null)
                    _ExpandedChildren = new List<InvBrowserEntry>();
                _ExpandedChildren.Add(child);
                VisibleDescendantCount += child.VisibleDescendantCount;
            }
            else
            {
                if (_ExpandedChildren == null) return;
                if (!_ExpandedChildren.Contains(child)) return;
                _ExpandedChildren.Remove(child);
                // An empty list is dropped back to null, so a null ExpandedChildren always means
                // that no child is registered as expanded here.
                if (_ExpandedChildren.Count == 0)
                    _ExpandedChildren = null;
                VisibleDescendantCount -= child.VisibleDescendantCount;
            }
        }

        public int ChildCount
        {
            get { return _Items.Count; }
        }

        int SiblingIndex
        {
            get { return _SiblingIndex; }
            set { _SiblingIndex = value; }
        }

        public ObservableCollection<InvBrowserEntry> Items
        {
            get { return _Items; }
        }

        IList<InvBrowserEntry> ExpandedChildren
        {
            get { return _ExpandedChildren; }
        }

        internal int VisibleDescendantCount
        {
            get { return _VisibleDescendantCount; }
            set
            {
                // Only the difference is passed on. A root reports to CountChanged, an expanded
                // node adds the delta to its parent, and a collapsed node stops the chain because
                // its rows are hidden. E.g. adding one child to expanded B under expanded A under
                // the root raises B, A and the root by one each.
                int delta = value - _VisibleDescendantCount;
                if (delta == 0) return;
                _VisibleDescendantCount = value;
                if (IsRoot)
                {
                    BrowserRoot.CountChanged();
                }
                else if (IsExpanded)
                    Parent.VisibleDescendantCount += delta;
            }
        }
        internal int FilteredVisibleDescendantCount
        {
            get
            {
                // During a search the count is recomputed by walking unfiltered children: each
                // adds one row, plus its own filtered count if it is expanded. E.g. two unfiltered
                // children, one of them expanded over three unfiltered rows, give 1 + (3 + 1) = 5.
                if (!BrowserRoot.IsInSearch)
                    return VisibleDescendantCount;

                int filterCount = 0;
                foreach (InvBrowserEntry n in Items)
                {
                    if (!n.IsFiltered)
                    {
                        if (n.IsExpanded)
                            filterCount += n.FilteredVisibleDescendantCount + 1;
                        else
                            filterCount++;
                    }
                }

                return filterCount;
            }
        }

        #region Filtering

        /// <summary>
        /// Disable to hide the node and let the node participate in the search again. This event is
        /// fired when expand-hiding or searching.
        /// </summary>
        public bool IsFiltered
        {
            get
            {
                return _GetBooleanAttribute(MASK_FILTERED);
            }
            set
            {
                // Remember that when calling this event, at least two elements of this keep changing.
                // This function should be O(1).
                if (_GetBooleanAttribute(MASK_FILTERED) != value)
                {
                    _SetBooleanAttribute(MASK_FILTERED, value);
                    // Only a real change reaches the parent's last-unfiltered bookkeeping and
                    // CountChanged; the root has no parent to update.
                    if (!IsRoot)
                    {
                        if (value)
                        {
                            Parent._OnUnfilteredChildRemoved(this);
                        }
                        else
                        {
                            Parent._OnUnfilteredChildAppended(this);
                        }
                    }

                    BrowserRoot.CountChanged();
                }

            }
        }

        /// <summary>
        /// A newly unfiltered child becomes the last one only if it sits after the current last
        /// one, compared by SiblingIndex.
        /// </summary>
        void _OnUnfilteredChildAppended(InvBrowserEntry child)
        {
            if (LastUnfilteredChild == null || LastUnfilteredChild.SiblingIndex < child.SiblingIndex)
                LastUnfilteredChild = child;
        }

        /// <summary>
        /// When the last unfiltered child is filtered or removed, earlier siblings are scanned
        /// backwards for the next unfiltered one; e.g. with children 0 to 3, the last being 3 and
        /// child 2 filtered, the role passes to child 1. Any other child leaves the last one
        /// unchanged.
        /// </summary>
        void _OnUnfilteredChildRemoved(InvBrowserEntry child)
        {
            if (child == LastUnfilteredChild)
            {
                LastUnfilteredChild = null;
                for (int i = child.SiblingIndex - 1; i >= 0; --i)
                {
                    if (!Items[i].IsFiltered)
                    {
                        LastUnfilteredChild = Items[i];
                        break;
                    }
                }
            }
        }

        public InvBrowserEntry LastUnfilteredChild
        {
            get
            {
                return _LastUnfilteredChild;
            }
            set
            {
                // Both the old and the new last child are told, and each passes the notice down
                // its whole subtree, because every descendant's LastChildArray includes that
                // child's status.
                if (_LastUnfilteredChild != value)
                {
                    if (_LastUnfilteredChild != null)
                        _LastUnfilteredChild.OnLastChildArrayChanged();
                    _LastUnfilteredChild = value;
                    if (_LastUnfilteredChild != null)
                        _LastUnfilteredChild.OnLastChildArrayChanged();
                }
            }
        }
        #endregion
        #region Orders

        /// <summary>
        /// A filtered entry is skipped. Otherwise every ancestor is expanded first, nearest first,
        /// so the row exists in the flattened list before the UI scrolls it to the top.
        /// </summary>
        public void ScrollToTop()
        {
            if (IsFiltered) return;
            for (InvBrowserEntry test = Parent; test != null; test = test.Parent)
            {
                if (!test.IsExpanded)
                    test.IsExpanded = true;
            }
            BrowserRoot.UI.ScrollToTop(this);
        }
        #endregion

        [UiaElementSerializationVisibility(UiaElementSerializationVisibility.EntireContent)]
        public UInt16 NodeDepth
        {
            get { return _NodeDepth; }
            set
            {
                if (value == _NodeDepth) return;
                _NodeDepth = value;
                _NotifyPropertyChanged("NodeDepth");
            }
        }

        /// <summary>
        /// Walks up to the ancestor-or-self at depth 2; a depth-1 entry has none and gets null.
        /// E.g. a depth-4 entry returns its grandparent.
        /// </summary>
        public InvBrowserEntry SecondAncestor
        {
            get
            {
                if (NodeDepth == 1)
                    return null;
                if (NodeDepth == 2)
                    return this;
                else
                    return Parent.SecondAncestor;
            }
        }

        public bool IsExpandable
        {
            get
            {
                // A dummy child counts as content, so a node whose children are not loaded yet
                // still shows as expandable.
                if (!HasAssociatedChildren) return false;
                return (ChildCount > 0 || HasDummyChild);
            }
        }

        public InvBrowserEntry NextSibling
        {
            get
            {
                if (IsRoot) return null;
                if (SiblingIndex + 1 >= Parent.ChildCount) return null;
                return Parent.Items[SiblingIndex + 1];
            }
        }

        /// <summary>
        /// Used to get the very next node for browser expansion.
        /// </summary>
        public InvBrowserEntry NextFlatNode
        {
            // Pre-order step through the expanded tree: the first child if expanded, else the next
            // sibling, else the next sibling of the nearest ancestor that has one, and null after
            // the last row. Filtering plays no part here.
            get
            {
                if (IsExpanded && ChildCount > 0) return Items[0];
                InvBrowserEntry next = NextSibling;
                if (next != null) return next;
                for (InvBrowserEntry mommy = Parent; ; mommy = mommy.Parent)
                {
                    next = mommy.NextSibling;
                    if (next != null) return next;
                    if (mommy.IsRoot) return null;
                }
            }
        }

        /// <summary>
        /// Raised for this entry and for every descendant, since a change in one node's last-child
        /// status alters the arrays of all entries beneath it.
        /// </summary>
        void OnLastChildArrayChanged()
        {
            _NotifyPropertyChanged("LastChildArray");
            foreach (InvBrowserEntry child in this.Items)
                child.OnLastChildArrayChanged();
        }

        /// <summary>
        /// One flag per level, from depth 2 down to this entry, each telling whether that node is
        /// its parent's last unfiltered child; the list is built bottom-up and then reversed. E.g.
        /// a depth-3 entry gives two flags, its parent's first and its own second.
        /// </summary>
        public List<bool> LastChildArray
        {
            get
            {
                List<bool> rst = new List<bool>();
                for (InvBrowserEntry node = this; node.NodeDepth > 1; node = node.Parent)
                    rst.Add(node.IsLastUnfilteredChild);
                rst.Reverse();
                return rst;
            }
        }

        bool IsLastUnfilteredChild
        {
            get { return IsRoot || (this == Parent.LastUnfilteredChild); }
        }
        #endregion // Children

        #region Text

        [UiaElementSerializationVisibility(UiaElementSerializationVisibility.EntireContent)]
        public string Text
        {
            get { return _Text; }
            set
            {
                // string.Equals accepts null on either side, so setting null twice raises nothing.
                if (!string.Equals(_Text, value))
                {
                    _Text = value;
                    _NotifyPropertyChanged("Text");
                }
            }
        }
        #endregion
        #region Flat Index
        /// <summary>
        /// Shared comparison used to put _ExpandedChildren back in sibling order, since that list
        /// is filled in the order children expand.
        /// </summary>
        static private Comparison<InvBrowserEntry> CompareChildByIndex = (x, y) => x.SiblingIndex.CompareTo(y.SiblingIndex);

        void SortExpandedChild()
        {
            _ExpandedChildren.Sort(CompareChildByIndex);
        }
        #region Visible
        /// <summary>
        /// Row number among the visible rows, with the root's first child at 0 and the root itself
        /// at -1. It adds the sibling index, the parent's row plus one when the parent is not the
        /// root, and the rows of expanded siblings that come before. E.g. root children A, B and C
        /// with A expanded over 3 rows: C is 2 + 3 = 5, after A at 0, A's rows at 1 to 3 and B at
        /// 4.
        /// </summary>
        public int FlatIndex
        {
            get
            {
                if (IsRoot) return -1;
                int index = SiblingIndex;
                if (!_Parent.IsRoot)
                    index += _Parent.FlatIndex + 1;
                if (_Parent.ExpandedChildren != null)
                {
                    // Sorting first lets the loop stop at the first expanded sibling at or after
                    // this one.
                    _Parent.SortExpandedChild();
                    foreach (InvBrowserEntry node in _Parent.ExpandedChildren)
                    {
                        if (node.SiblingIndex >= SiblingIndex) break;
                        index += node.VisibleDescendantCount;
                    }
                }
                return index;
            }
        }
        #endregion

        #region Filtering

        public int FilteredFlatIndex
        {
            get
            {
                if (!BrowserRoot.IsInSearch)
                    return FlatIndex;
                else
                {
                    // During a search the index is found by walking NextFlatNode from
                    // BrowserRoot[0] and counting unfiltered entries up to and including this one,
                    // so the cost grows with the number of rows before it; root and filtered
                    // entries give -1.
                    if (IsRoot || IsFiltered) return -1;
                    int index = -1;
                    for (InvBrowserEntry n = BrowserRoot[0] as InvBrowserEntry; n != null; n = n.NextFlatNode)
                    {
                        if (!n.IsFiltered) index++;
                        if (n == this)
                            break;
                    }
                    return index;
                }
            }
        }
        #endregion

        #region Getting Nodes

        /// <summary>
        /// Get the node using an index.
        /// </summary>
        /// <remarks>This is calculated using current state</remarks>
        public InvBrowserEntry GetNodeAtFlatIndex(int findIdx, int searchIdx)
        {
            // searchIdx is this entry's own row; for the root it is the row of its first child and
            // is not shifted. A target before searchIdx gives null, and a non-root entry returns
            // itself on an exact match or null when the target lies past its range.
            if (findIdx < searchIdx) return null;
            int physicalIndex = searchIdx;
            if (IsRoot)
            {
                // The root rejects any target at or beyond its VisibleDescendantCount.
                if (findIdx >= this.VisibleDescendantCount)
                    return null;
            }
            else
            {
                if (physicalIndex == findIdx) return this;
                int maxIndexRange = 1 + (IsExpanded ? VisibleDescendantCount : 0);
                if (findIdx > physicalIndex + maxIndexRange) return null;
                // From here on, physicalIndex is the row of the first child.
                physicalIndex++;
            }

            // Search known expanded children first. Always expanded for root.
            int childIndex = 0;
            if (ExpandedChildren != null)
            {
                this.SortExpandedChild();
                // Expanded children are visited in sibling order, and physicalIndex grows by each
                // one's rows, so physicalIndex + SiblingIndex is that child's row. If that row is
                // already past the target, the target is a plain child before it. E.g. this entry
                // at 10 with children c0, c1 (expanded over 2 rows) and c2: c0 is 11, c1 12, its
                // rows 13 and 14, c2 15. A search for 15 recurses into c1, gets null, adds 2, and
                // then picks Items[15 - 13], which is c2.
                foreach (InvBrowserEntry node in ExpandedChildren)
                {
                    int childPhysicalIndex = physicalIndex + node.SiblingIndex;
                    if (childPhysicalIndex > findIdx)
                    {
                        childIndex = findIdx - physicalIndex;
                        return Items[childIndex];
                    }
                    InvBrowserEntry result = node.GetNodeAtFlatIndex(findIdx, childPhysicalIndex);
                    // This include the found index case and search exhausted case
                    if (result != null) return result;
                    physicalIndex += node.VisibleDescendantCount;
                }
            }
            // Not Found within expanded nodes
            childIndex = findIdx - physicalIndex;
            if ((childIndex >= ChildCount) || (childIndex < 0)) return null;
            return Items[childIndex];
        }

        /// <summary>
        /// Same mapping, relative to this entry: 0 is the first child's row and
        /// VisibleDescendantCount - 1 is the last row. childOfs sums the rows of expanded children
        /// already passed, and a target inside a child's rows recurses with an offset that skips
        /// that child's own row. E.g. children c0, c1 (over 2 rows) and c2 put c2 at 4: c1 sits at
        /// 1, 4 &gt; 1 + 2, so childOfs becomes 2 and Items[4 - 2] is c2.
        /// </summary>
        public InvBrowserEntry GetNodeAtChildFlatIndex(int childFlatIdx)
        {
            // Out-of-range offsets and collapsed entries give null before any lookup.
            if (childFlatIdx < 0 || childFlatIdx > VisibleDescendantCount - 1 || !IsExpanded) return null;

            InvBrowserEntry returnNode = null;
            int childOfs = 0;
            // Perform a quick search for known expanded children
            if (ExpandedChildren != null)
            {
                SortExpandedChild();
                foreach (InvBrowserEntry node in ExpandedChildren)
                {
                    int siblingIndex = childOfs + node.SiblingIndex;
                    if (siblingIndex == childFlatIdx)
                    {
                        returnNode = node;
                        break;
                    }
                    if (siblingIndex > childFlatIdx)
                    {
                        int childIndex = childFlatIdx - childOfs;
                        returnNode = Items[childIndex];
                        break;
                    }
                    // child flat index is > siblingIndex so it is not in this expanded child
                    if (childFlatIdx > siblingIndex + node.VisibleDescendantCount)
                        childOfs += node.VisibleDescendantCount;
                    else
                    {
                        returnNode = node.GetNodeAtChildFlatIndex(childFlatIdx - siblingIndex - 1);
                        break;
                    }
                }
            }
            // if not found in expanded children, simply index into children
            if (returnNode == null)
            {
                int childIndex = childFlatIdx - childOfs;
                returnNode = Items[childIndex];
            }

            return returnNode;
        }
        #endregion
        public bool IsInExpandedPath
        {
            get
            {
                // True when every ancestor, the topmost one included, reports IsExpanded; the walk
                // stops at the first collapsed one. A root has no parent and is always in the
                // path.
                InvBrowserEntry mommy = this;
                do
                {
                    mommy = mommy.Parent;
                    if (mommy == null) return true;
                } while (mommy.IsExpanded);
                return false;
            }
        }

        #endregion // Flat Index
        #region Icons

        public ImageSource Image
        {
            get
            {
                // Image and the two state icons resolve their stored converted index through
                // Global each time they are read.
                return Global.GetBrowserIcon(mImageIndex);
            }
        }
        /// <summary>
        /// The three Index properties hold the raw native index narrowed to 16 bits by a cast, as
        /// passed to SetNativeIcon, while the m-fields hold Global's converted index.
        /// </summary>
        public UInt16 ImageIndex { get; set; }
        public ImageSource FirstStateIcon
        {
            get
            {
                return Global.GetBrowserStateIcon(mFirstStateIcon);
            }
        }
        public UInt16 FirstStateIconIndex { get; set; }
        public ImageSource SecondStateIcon
        {
            get
            {
                return Global.GetBrowserStateIcon(mSecondStateIcon);
            }
        }
        public UInt16 SecondStateIconIndex { get; set; }

        public Visibility LayerVisible
        {
            get { return mLayerVisible; }
        }

        public Brush Layer
        {
            get
            {
                return Global.GetSolidColorBrush(mLayerIndex);
            }
        }
        public Brush Foreground
        {
            get
            {
                return Global.GetSolidColorBrush(mForegroundIndex);
            }
        }
        public Brush Background
        {
            get
            {
                return Global.GetSolidColorBrush(mBackgroundIndex);
            }
        }

        /// <summary>
        /// mFontStyle holds the BrowserEntryFontStyle bits.
        /// </summary>
        public FontWeight FontWeight
        {
            get
            {
                // The bits of mFontStyle are tested independently, so bold, italic and a
                // decoration can all be set at once.
                if ((mFontStyle & BrowserEntryFontStyle.FONT_Bold) != 0u)
                    return FontWeights.Bold;
                return FontWeights.Normal;
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                if ((mFontStyle & BrowserEntryFontStyle.FONT_Italic) != 0u)
                    return FontStyles.Italic;
                return FontStyles.Normal;
            }
        }

        [UiaElementSerializationVisibility(UiaElementSerializationVisibility.EntireContent)]
        public bool IsStrikeThrough
        {
            get { return (mFontStyle & BrowserEntryFontStyle.FONT_StrikeThru) == BrowserEntryFontStyle.FONT_StrikeThru; }
        }

        public TextDecorationCollection TextDecorations
        {
            get
            {
                // Underline wins over strikethrough here, while IsStrikeThrough reads its bit on
                // its own.
                if ((mFontStyle & BrowserEntryFontStyle.FONT_Underline) == BrowserEntryFontStyle.FONT_Underline)
                    return System.Windows.TextDecorations.Underline;
                if ((mFontStyle & BrowserEntryFontStyle.FONT_StrikeThru) == BrowserEntryFontStyle.FONT_StrikeThru)
                    return System.Windows.TextDecorations.Strikethrough;
                return null;
            }
        }

        public void SetNodeAttributes(bool bForeVis, UInt32 rgbFore, UInt32 rgbBack, UInt32 fontStyle)
        {
            // Colors are turned into brush indexes through Global, and their notifications are
            // raised on every call; the font notifications are raised only when the style bits
            // change. bForeVis only switches LayerVisible between Visible and Collapsed.
            if (bForeVis)
            {
                mLayerVisible = Visibility.Visible;
            }
            else
            {
                mLayerVisible = Visibility.Collapsed;
            }
            mForegroundIndex = Global.GetSolidColorBrushIndex(rgbFore);
            mBackgroundIndex = Global.GetSolidColorBrushIndex(rgbBack);
            _NotifyPropertyChanged("LayerVisible", "Foreground", "Background");
            if (mFontStyle != fontStyle)
            {
                mFontStyle = fontStyle;
                _NotifyPropertyChanged("FontWeight", "FontStyle", "TextDecorations");
            }
        }

        public void SetNativeIcon(int index, UInt32 nNativeIconIndex)
        {
            // index picks the slot: 0 is the first state icon, 1 the second state icon and 2 the
            // main image; any other value throws.
            switch (index)
            {
                case 0:
                    mFirstStateIcon = Global.GetBrowserStateIconIndex(nNativeIconIndex);
                    FirstStateIconIndex = (UInt16)nNativeIconIndex;
                    _NotifyPropertyChanged("FirstStateIcon");
                    break;
                case 1:
                    mSecondStateIcon = Global.GetBrowserStateIconIndex(nNativeIconIndex);
                    SecondStateIconIndex = (UInt16)nNativeIconIndex;
                    _NotifyPropertyChanged("SecondStateIcon");
                    break;
                case 2:
                    mImageIndex = Global.GetBrowserIconIndex(nNativeIconIndex);
                    ImageIndex = (UInt16)nNativeIconIndex;
                    _NotifyPropertyChanged("Image");
                    break;
                default: throw new Exception("Not Implemented!");
            }
        }
        public void OnIconRefreshed(UInt16 nIconIndex, bool bIsStateIcon)
        {
            // nIconIndex is compared with the converted indexes stored by SetNativeIcon, so the
            // caller passes Global's index. Both state slots may match, and each then raises its
            // own notification.
            if (bIsStateIcon)
            {
                if (mFirstStateIcon == nIconIndex)
                {
                    _NotifyPropertyChanged("FirstStateIcon");
                }
                if (mSecondStateIcon == nIconIndex)
                {
                    _NotifyPropertyChanged("SecondStateIcon");
                }
            }
            else
            {
                if (mImageIndex == nIconIndex)
                {
                    _NotifyPropertyChanged("Image");
                }
            }
        }
        #endregion
        #region Children

        public InvBrowserEntry FirstOrDefaultChild
        {
            get
            {
                // An entry whose children are still a placeholder reports no first child, even if
                // Items holds entries.
                if (Items.Count == 0 || HasDummyChild) return null;
                return Items.FirstOrDefault();
            }
        }

        public InvBrowserEntry LastVisibleDescendantOrSelf
        {
            get
            {
                // Follows last unfiltered children down through expanded entries to the entry that
                // ends this subtree's visible rows; a collapsed entry, or one with no unfiltered
                // child, returns itself.
                if (LastUnfilteredChild == null || !IsExpanded) return this;
                return LastUnfilteredChild.LastVisibleDescendantOrSelf;
            }
        }

        public int GetChildrenCount(bool bIncludeDummy)
        {
            // A placeholder counts as one child only when bIncludeDummy is set, and Items is not
            // consulted in that case.
            if (HasDummyChild)
                // Don't force it to expand.
                return (bIncludeDummy ? 1 : 0);

            return Items.Count;
        }

        public bool HasChildren
        {
            get
            {
                return HasDummyChild || Items.FirstOrDefault() != null;
            }
            set
            {
                // Setting true adds a placeholder only if Items is empty; setting false drops the
                // placeholder and clears the real children as well.
                if ((Items.FirstOrDefault() == null) && value)
                    HasDummyChild = true;
                else if(!value)
                {
                    HasDummyChild = false;
                    Clear();
                }
            }
        }
        bool HasDummyChild
        {
            get
            {
                return _GetBooleanAttribute(MASK_DUMMY);
            }

            set
            {
                // Adding a placeholder collapses the entry first, so its rows leave the ancestors'
                // counts; IsExpandable is notified either way because it depends on this bit.
                if (_GetBooleanAttribute(MASK_DUMMY) != value)
                {
                    _SetBooleanAttribute(MASK_DUMMY, value);
                    if (value)
                        IsExpanded = false;
                    _NotifyPropertyChanged("IsExpandable");
                }
            }
        }
        public bool HasAssociatedChildren
        {
            get
            {
                return _GetBooleanAttribute(MASK_HAS_ASSOCIATED_CHILDREN);
            }
            set
            {
                if (_GetBooleanAttribute(MASK_HAS_ASSOCIATED_CHILDREN) == value) return;
                _SetBooleanAttribute(MASK_HAS_ASSOCIATED_CHILDREN, value);
                _NotifyPropertyChanged("HasAssociatedChildren");
            }
        }
        #endregion

        #region Handle


        private void _CreateHandle()
        {
            _Handle = GCHandle.Alloc(this);
        }
        private void _DestroyHandle()
        {
            if (_Handle.IsAllocated)
                _Handle.Free();
        }
        public UInt64 Handle
        {
            get
            {
                // The integer handed to native code is the GCHandle's pointer value; FromHandle
                // turns it back into the entry and is valid only until Dispose frees the handle.
                return (UInt64)GCHandle.ToIntPtr(_Handle).ToInt64();
            }
        }
        public static InvBrowserEntry FromHandle(UInt64 handle)
        {
            return (InvBrowserEntry)GCHandle.FromIntPtr(new IntPtr((Int64)handle)).Target;
        }
        public UInt64 UserData { get; set; }
        #endregion

        #region Child Manipulation

        /// <summary>
        /// All three insertions place the child in Items first and then let _OnChildAppended fix
        /// the parent link, the indexes and the counts. AddChildAfter appends at the end when
        /// childAfter is not found among the children.
        /// </summary>
        public void AddChild(InvBrowserEntry child)
        {
            _Items.Add(child);
            _OnChildAppended(child, _Items.Count - 1);
        }
        public void AddChildToHead(InvBrowserEntry child)
        {
            _Items.Insert(0, child);
            _OnChildAppended(child, 0);
        }
        public void AddChildAfter(InvBrowserEntry child, InvBrowserEntry childAfter)
        {
            // linear? right..
            int idx = Items.IndexOf(childAfter);
            if (idx < 0)
            {
                AddChild(child);
                return;
            }
            _Items.Insert(idx + 1, child);
            _OnChildAppended(child, idx + 1);
        }

        /// <summary>
        /// Order matters here: parent and index are set before the last-unfiltered check compares
        /// sibling indexes, later siblings shift up by one, and the final increment counts the
        /// child's own row and carries it upward.
        /// </summary>
        void _OnChildAppended(InvBrowserEntry child, int index)
        {
            HasDummyChild = false;
            child.Parent = this;
            child.SiblingIndex = index;
            for (int i = index + 1; i < _Items.Count; ++i) ++_Items[i].SiblingIndex;
            if (!child.IsFiltered)
                _OnUnfilteredChildAppended(child);

            // While a search runs, StartSearch filters the child's subtree right after the child
            // was recorded as unfiltered, which moves the last-unfiltered role back through
            // _OnUnfilteredChildRemoved.
            if (BrowserRoot.SearchState == SearchStatus.Searching)
                child.StartSearch();
            // An expanded child is listed and brings its rows, as removal expects.
            if (child.IsExpanded)
                OnChildExpandChanged(child);

            ++VisibleDescendantCount; // fire the change event..
        }

        public void RemoveChild(InvBrowserEntry child)
        {
            // Entries parented elsewhere are ignored, and nothing happens if Items did not
            // actually contain the child.
            if (child.Parent != this) return;
            if (_Items.Remove(child))
                _OnChildRemoved(child);
        }

        void _OnChildRemoved(InvBrowserEntry child)
        {
            if (child != null)
            {
                child.Parent = null;
                // Items has already lost the child, so the entry now at the child's old index, and
                // every one after it, moves down by one.
                for (int i = child.SiblingIndex; i < _Items.Count; ++i) --_Items[i].SiblingIndex;
                if (!child.IsFiltered)
                    _OnUnfilteredChildRemoved(child);

                // The child's own row is removed first, then its rows if it was expanded, each as
                // a separate change passed upward.
                --VisibleDescendantCount;// fire the child update event

                if (child.IsExpanded)
                {
                    VisibleDescendantCount -= child.VisibleDescendantCount;
                    _ExpandedChildren.Remove(child);
                }
            }
        }

        /// <summary>
        /// The count is reset in one step, so the delta reaches expanded ancestors once. The last
        /// unfiltered child is dropped with the children, so the next child added takes its place.
        /// </summary>
        public void Clear()
        {
            _Items.Clear();
            _ExpandedChildren = null;
            _LastUnfilteredChild = null;
            VisibleDescendantCount = 0;
        }
        public void StartEditLabel()
        {
            // The root holds a single ItemEditingLabel, so starting here replaces any other
            // reference. The initial text is read from the events sink before this entry is
            // marked, and the entry is scrolled into view before listeners hear IsEditingLabel.
            if (BrowserRoot.ItemEditingLabel == this) return;
            BrowserRoot.UI.RaiseEntryUIAStartEditEvent(this);
            BrowserRoot.EditingLabelInitialText = BrowserUtil.BrowserEvents.GetEditableText(this);
            BrowserRoot.ItemEditingLabel = this;
            BrowserRoot.UI.ScrollEntryIntoView(this);
            _NotifyPropertyChanged("IsEditingLabel");
        }

        internal void StopEditLabel()
        {
            if (IsEditingLabel)
            {
                BrowserRoot.ItemEditingLabel = null;
                _NotifyPropertyChanged("IsEditingLabel");
            }
        }

        internal bool CommitEditLabel(string text)
        {
            // A commit from an entry that is not editing returns false without reaching the rename
            // handler.
            return IsEditingLabel && fire_RenameNode(text);
        }

        public bool IsEditingLabel
        {
            get
            {
                return BrowserRoot.ItemEditingLabel == this;
            }
        }

        public string EditingLabelInitialText
        {
            get
            {
                return BrowserRoot.EditingLabelInitialText;
            }
        }


        bool _CanStartEditLabel(BrowserPartEnum clickedPart)
        {
            // Editing starts only for a click on the text of an entry that was already selected at
            // button-down, with neither Ctrl nor Shift held and no edit in progress. The events
            // sink may still refuse, and without a sink the answer is yes.
            if (clickedPart == BrowserPartEnum.PART_Text &&
                _WasSelected &&
                (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None &&
                BrowserRoot.ItemEditingLabel == null)
            {
                bool retVal = true;
                if (BrowserUtil.BrowserEvents != null)
                    retVal = BrowserUtil.BrowserEvents.CanRenameNode(this);
                return retVal;
            }
            return false;
        }
        #endregion
        #region Search
        [UiaElementSerializationVisibility(UiaElementSerializationVisibility.EntireContent)]
        public bool IsSearchResult
        {
            get
            {
                return _SearchResult != null;
            }
            set
            {
                // Changes are ignored outside a search. A new match unfilters itself and flags its
                // parent, which expands and unfilters the chain of ancestors, and a match with
                // children but no matching descendant is collapsed. Clearing resets the highlight
                // before dropping the result, because HighlightPosition only writes while a result
                // exists; it does not filter the entry again.
                if (BrowserRoot.IsInSearch)
                {
                    if (IsSearchResult != value)
                    {
                        if (value)
                        {
                            _SearchResult = new InvBrowserSearchResult();
                        }
                        else
                        {
                            HighlightPosition = null;
                            _SearchResult = null;
                        }
                        _NotifyPropertyChanged("IsSearchResult");
                        if (value)
                        {
                            IsFiltered = false;
                            if (Parent != null)
                                Parent.HasChildSearchResult = true;
                            if (HasChildren && !HasChildSearchResult)
                                IsExpanded = false;
                        }
                    }
                }
            }
        }

        public bool HasChildSearchResult
        {
            get
            {
                return _HasChildSearchResult;
            }
            private set
            {
                // Setting true expands and unfilters this entry, then repeats on the parent; the
                // chain stops at the first ancestor already flagged, because an unchanged value
                // returns at once.
                if (_HasChildSearchResult != value)
                {
                    _HasChildSearchResult = value;
                    _NotifyPropertyChanged("HasChildSearchResult");
                    if (value)
                    {
                        IsExpanded = true;
                        IsFiltered = false;
                        if (Parent != null)
                            Parent.HasChildSearchResult = true;
                    }
                }
            }
        }

        public TwoDimArray HighlightPosition
        {
            get
            {
                if (_SearchResult == null) return null;
                return _SearchResult.HighlightPosition;
            }
            set
            {
                // Highlight and result type live only in the search result object, so both read
                // defaults and ignore writes when the entry is not a match.
                if (_SearchResult != null && _SearchResult.HighlightPosition != value)
                {
                    _SearchResult.HighlightPosition = value;
                    _NotifyPropertyChanged("HighlightPosition");
                }
            }
        }
        
        internal InvBrowserSearchResultType SearchResultType
        {
            get
            {
                if (_SearchResult == null)
                    return InvBrowserSearchResultType.Unknown;
                return _SearchResult.ResultType;
            }
            set
            {
                if (_SearchResult != null && _SearchResult.ResultType != value)
                {
                    _SearchResult.ResultType = value;
                    _NotifyPropertyChanged("SearchResultType");
                }
            }
        }

        public void StartSearch()
        {
            // Resets this subtree to a filtered state with no matches. LastUnfilteredChild is
            // cleared before the recursion, so when each child turns filtered there is no last
            // child to replace and no backward scan runs.
            IsSearchResult = false;
            HasChildSearchResult = false;
            IsFiltered = true;
            LastUnfilteredChild = null;
            IsExtraInformationEnabled = false;
            _ExtraInformationSet = null;
            foreach (InvBrowserEntry node in Items)
                node.StartSearch();
        }

        public void EndSearch(bool bRebuildTree)
        {
            IsSearchResult = false;
            HasChildSearchResult = false;
            // VisibleDescendantCount was previously set by in the expanding and IsExpanded only controls the expansion
            // of the arrow.

            IsFiltered = false;
            // The recursion below unfilters every child, so the last item is set as the last
            // unfiltered child up front, and the children's own unfilter calls leave it unchanged.
            if (ChildCount > 0)
                LastUnfilteredChild = Items[ChildCount - 1];

            // Unless the tree is rebuilt, expansion returns to the state remembered outside the
            // search.
            if (!bRebuildTree)
                IsExpanded = _GetBooleanAttribute(MASK_SOLID_EXPANDED);

            IsExtraInformationEnabled = false;
            _ExtraInformationSet = null;
            foreach (InvBrowserEntry node in Items)
                node.EndSearch(bRebuildTree);
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Fire the expanding event, and considering the dummies & clear down children.
        /// </summary>
        void _Fire_Expanded(bool bExpanded)
        {
            // Expanding an entry with a placeholder drops the placeholder and tells the handler to
            // fill in children; collapsing never asks for a fill.
            bool bNeedToFill = bExpanded && HasDummyChild;

            if (bNeedToFill)
                HasDummyChild = false;

            // After a search has completed or been canceled, expanding shows every direct child
            // again by unfiltering it.
            if (bExpanded && (BrowserRoot.SearchState == SearchStatus.SearchCompleted || BrowserRoot.SearchState == SearchStatus.SearchCanceled))
            {
                foreach (InvBrowserEntry child in Items)
                {
                    child.IsFiltered = false;
                }
            }
            BrowserUtil.WithValidBrowserEvents(x => x.OnBrowserEntryExpanded(this, bExpanded, bNeedToFill, NodeDepth));
        }

        public void Fire_MouseEnter(BrowserPartEnum part)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnMouseEnter(this, part));
        }

        internal void OnMouseRightButtonDown(BrowserPartEnum part)
        {
            // A right click selects an unselected entry before the handler runs, unless Shift is
            // held.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && !IsSelected)
                BrowserRoot.UI.FireSelectItem(this, true);
            Fire_MouseRightButtonDown(part);
        }

        public void Fire_MouseRightButtonDown(BrowserPartEnum part)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnRButtonDown(this, part));
        }

        internal void OnMouseLeftButtonDown(BrowserPartEnum part)
        {
            _WasSelected = IsSelected;
            // Without Shift, or with no earlier selection to extend from, the entry is selected on
            // press only if it was not already selected or Ctrl is held; with Shift and an earlier
            // selection, a range is selected up to this entry.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || BrowserRoot.UI.LastSelectedItem == null)
            {
                if (!_WasSelected || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    BrowserRoot.UI.FireSelectItem(this, false);
            }
            else
            {
                BrowserRoot.UI.FireSelectItemTo(this);
            }

            Fire_MouseLeftButtonDown(part);
        }

        internal void OnMouseLeftButtonUp(BrowserPartEnum part)
        {
            Fire_MouseLeftButtonUp(part);
            // A click that can start a rename schedules a delayed edit and skips selection.
            // Otherwise an entry already selected at press is selected on release, when neither
            // Ctrl nor Shift with an anchor applies, which is the case the press left alone.
            if (_CanStartEditLabel(part))
            {
                BrowserRoot.UI.ScheduleDelayedEditLabel(this);
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || BrowserRoot.UI.LastSelectedItem == null)
            {
                if (_WasSelected && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    BrowserRoot.UI.FireSelectItem(this, false);
            }
        }

        void Fire_MouseLeftButtonDown(BrowserPartEnum part)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnLButtonDown(this, part));
        }

        void Fire_MouseLeftButtonUp(BrowserPartEnum part)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnLButtonUp(this, part));
        }

        public bool Fire_DoubleClick(BrowserPartEnum part)
        {
            // With no events sink, a double click reports true.
            if (BrowserUtil.BrowserEvents != null)
            {
                return BrowserUtil.BrowserEvents.OnDoubleClickBrowserEntry(this, part);
            }
            return true;
        }

        bool fire_RenameNode(string text)
        {
            return BrowserUtil.WithResultValidBrowserEvents(x => x.RenameNode(this, text));
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void _NotifyPropertyChanged(params string[] props)
        {
            // Each name is raised as its own event, and nothing is created when there are no
            // subscribers.
            if (PropertyChanged != null)
                foreach (string prop in props)
                    PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion // INotifyPropertyChanged

        public void Dump()
        {
            Dump(0);
        }

        internal void Dump(int level)
        {
            for (int i = 0; i < level; ++i)
            {
            }
            foreach (InvBrowserEntry entry in Items)
            {
                entry.Dump(level + 1);
            }
            return;
        }
    }
}
