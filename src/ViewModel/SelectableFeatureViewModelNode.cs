/*
 * Each node is one entry in a tree of selectable features. Its checked state is stored in the
 * setting node it wraps rather than in the node, and its effective checked and expanded state both
 * depend on all its ancestors. Parent links and the Children list are filled by callers after
 * construction. RefreshView re-raises change notifications through a subtree after a change, and
 * the lookups search the tree depth-first by id.
 */
using System.Collections.Generic;
using Intel.My.Bootstrapper.UX.Models;
using Intel.My.MVVM;

namespace Intel.My.Bootstrapper.UX.ViewModel
{
    public class SelectableFeatureViewModelNode : Observable
    {
        // node associated data
        private string _id;
        private string _name;
        private string _desc;

        // pass through node data
        private bool _bExpanded;
        /// <summary>
        /// Shared setting object that holds the selection flag. Both selection accessors
        /// dereference it, so it must be non-null.
        /// </summary>
        private SelectableFeatureStateSettingNode _data;
        private SelectableFeatureViewModelNode _parent;
        private List<SelectableFeatureViewModelNode> _children;

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _desc; }
            set { _desc = value; }
        }

        /// <summary>
        /// The effective value is false if this node or any ancestor is unselected. For example, if
        /// the parent's Selected is false and the child's is true, the child reports false.
        /// </summary>
        public bool IsSelected
        {
            get 
            {
                if (_data.Setting.Selected == false)
                {
                    return false;
                }

                // check parent status as well
                if (Parent != null)
                {
                    if (Parent.IsSelected == false)
                    {
                        return false;
                    }
                }

                return _data.Setting.Selected; 
            }
            set 
            { 
                // Expansion follows the selection, so checking a node opens it and unchecking
                // closes it.
                _data.Setting.Selected = value;
                
                // auto expand tree view as user selects features
                _bExpanded = value;
                
                // Descendants are re-signalled because their effective values depend on this node,
                // while ancestors are not notified.
                RefreshView();
            }
        }

        /// <summary>
        /// A node counts as expanded only if it and every ancestor are expanded.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                // if this node is not expanded, it doesn't matter what the parent is set to
                if (_bExpanded == false)
                {
                    return false;
                }

                // check parent's status as well
                if (Parent != null)
                {
                    if (Parent.IsExpanded == false)
                        return false;
                }

                return _bExpanded;
            }
            set
            {
                _bExpanded = value;
                // Only this node is signalled here; descendants are updated through RefreshView.
                SignalPropertyChanged("IsExpanded");
            }
        }

        // call when a users action may affect other members of the tree
        public void RefreshView()
        {
            // Recurses into children before signalling this node, so the whole subtree is
            // refreshed.
            foreach (SelectableFeatureViewModelNode child in Children)
            {
                child.RefreshView();
            }

            SignalPropertyChanged("IsSelected");
            SignalPropertyChanged("IsExpanded");
        }

        public SelectableFeatureViewModelNode(string id, string name, string desc, SelectableFeatureStateSettingNode data)
        {
            this.Id = id;
            this.Name = name;
            this.Description = desc;

            // New nodes start expanded and unattached, so callers must set Parent and add Children
            // themselves.
            this._bExpanded = true;
            this._data = data;
            this._parent = null;
            this._children = new List<SelectableFeatureViewModelNode>();
        }


        /// <summary>
        /// Searches this subtree depth-first, checking the node before its children, and returns
        /// the first node with the id. When ids repeat, that first match wins, and null means the
        /// id was not found.
        /// </summary>
        public SelectableFeatureViewModelNode FindItemById(string id)
        {
            if (this.Id == id)
            {
                return this;
            }

            foreach ( SelectableFeatureViewModelNode child in this._children)
            {
                var item = child.FindItemById(id);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches each root's subtree in list order, so a match under an earlier root wins over
        /// later roots.
        /// </summary>
        public static SelectableFeatureViewModelNode FindItemInListById(List<SelectableFeatureViewModelNode> l, string id)
        {
            foreach (var node in l)
            {
                var item = node.FindItemById(id);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        public List<SelectableFeatureViewModelNode> Children
        {
            get { return _children; }
        }

        public SelectableFeatureViewModelNode Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
    }

    public class SelectableFeatureViewModelNodeList : List<SelectableFeatureViewModelNode>
    {
        /// <summary>
        /// Compares only the top-level nodes in this list, not their descendants, and returns null
        /// when none matches.
        /// </summary>
        public SelectableFeatureViewModelNode this[string id]
        {
            get
            {
                foreach (var node in this)
                {
                    if (node.Id == id)
                        return node;
                }

                return null;
            }
        }
    }
}
