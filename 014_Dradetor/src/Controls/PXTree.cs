using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PX = Dradetor.Controls;
using System.ComponentModel;
using System.Windows.Input;

namespace Dradetor.Controls
{
    /// <summary>
    /// TreeView.  
    /// </summary>
    public class PXTree : TreeView
    {
        /// <summary>
        /// Extension setup and node registration run before the tree becomes a focus scope, so
        /// keyboard focus stays within this tree.
        /// </summary>
        public PXTree()
        {
            // we really don't want to draw it
            Background = Brushes.Transparent;
            this.SetBorder(0);
            
            this.SetupPXTree();
            this.RegisterNode<PXTree.Node>();
            FocusManager.SetIsFocusScope(this, true);
        }

        /// <summary>
        /// Set tree root from nodes, the root is a dummy node with tree level 0.
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        public PXTree SetItemSource(IEnumerable<ITreeNode> nodes)
        {
            // Both setters replace DataContext with a fresh root node, dropping the old root and
            // the states it held.
            DataContext = new RootNode(nodes);
            return this;
        }

        /// <summary>
        /// Set tree root from root node, the root is a dummy node with tree level 0.
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public  PXTree SetRoot(ITreeNode root)
        {
            DataContext = new RootNode(root);
            return this;
        }

        /// <summary>
        /// Implementation of an INode that may serve as tree root
        /// </summary>
        public class Node : Notifiable, ITreeNode
        {
            // the lazy node singleton is used to fill child nodes
            // when lazy loading is enabled on this node
            private static readonly Node Nil = new Node(null);

            /// <summary>
            /// These are the node's states. 
            /// </summary>
            [System.Flags]
            private enum ES
            {
                /// <summary>
                /// Initial state
                /// </summary>
                None = 0,
                /// <summary>
                /// Node is selected
                /// </summary>
                Selected = 1 << 0,
                /// <summary>
                /// Node is expanded
                /// </summary>
                Expanded = 1 << 1, // if this is set and on lazy note, hydrate children
                /// <summary>
                /// Node hhydrates child node lazily
                /// </summary>
                Lazy = 1 << 2,
                /// <summary>
                /// Node is picked
                /// </summary>
                Picked = 1 << 3,
                Enabled = 1 << 4,
            }
            // the node's visible state, will be bound to the tree item
            private Node.ES mStates;
            // tipset, as inidicated by the user. This may be overridden
            // by methods by implementations such that mTip != Tip.
            protected object mTip;
            // the node's child nodes
            private readonly ObservableCollection<ITreeNode> mChildren;
            // the node's parent node
            private readonly ITreeNode mParent;
            // the node's label. This may be set by implementations
            // after this node has been initilaized.
            protected string mLabel = "";

            public Node(ITreeNode parent, string label = null, bool iVirtual = false)
            {
                // The lazy bit must be set before the placeholder check further down, which reads
                // it through IsVirtual.
                if (iVirtual) mStates |= ES.Lazy;
                mParent = parent;

                // A node starts with its own enabled flag set; its effective state still follows
                // its ancestors through the getter.
                IsEnabled = true;
                // whatever happens, we need a collection of some sort
                mChildren = new ObservableCollection<ITreeNode>();
                // optimistic lazy load because we don't know
                // whether this node is a leaf.
                if (IsVirtual) mChildren.Add(Nil);
                // A null label becomes an empty string, so Label and ToString never return null
                // from this base.
                mLabel = label ?? "";
                CanPick = false; // this might have some impact on the derived nodes
                // Adding itself to the parent's children means a node must not also be added by
                // the caller, or it appears twice.
                if (mParent != null) parent.Children.Add(this); 
            }

            public IList<ITreeNode> Children => mChildren;
            IList ITreeNode.Children => mChildren;

            public bool SingleChildPick {get;set;}

            public bool CanPick { get; set; }

            public virtual string Label => mLabel;

            public virtual object Tip
            {
                get => mTip ?? mLabel;
                set
                {
                    mTip = value;
                    Changed("Tip");
                }
            }

            public ITreeNode Parent => mParent;

            public bool IsExpanded
            {
                get => mStates.HasFlag(ES.Expanded);
                set
                {
                    // An unchanged value returns early, so neither the parent chain nor lazy
                    // loading runs again.
                    if (!SetState(ES.Expanded, value, "IsExpanded"))
                    {
                        return;
                    }
                    // Expanding a node expands every ancestor in turn, each one through this same
                    // setter.
                    if (IsExpanded && mParent != null)
                    {
                        // don't do this in OnExpanded, because
                        // setting the parent's IsExpanded will
                        // automatically trigger its OnExpanded method
                        mParent.IsExpanded = true;
                    }

                    // Hydration happens once: only while the sole child is the shared placeholder.
                    // Collapsing also reaches this check, so a lazy node still holding the
                    // placeholder loads on collapse too.
                    if (IsVirtual && mChildren.FirstOrDefault() == Nil)
                    {
                        // on expand with lazy bit and first and only is a dummy : hydrate
                        mChildren.Clear();
                        LoadChildren();
                    }

                    // install single child pick if enabled
                    if ( value && SingleChildPick)
                    {
                        // Removing before adding keeps each child at one subscription across
                        // repeated expansions. Children added later are not subscribed until the
                        // next expansion.
                        mChildren.ForEach(x=>x.PropertyChanged -= HandleSingleChildPick);
                        mChildren.ForEach(x => x.PropertyChanged += HandleSingleChildPick);
                    }
                }
            }

            public bool IsEnabled
            {
                // Effective enabled state also needs every ancestor enabled, so disabling a parent
                // disables the whole subtree without touching child flags.
                get => mStates.HasFlag(ES.Enabled)  && mParent?.IsEnabled != false;
                set
                {
                    if (!SetState(ES.Enabled, value, "IsEnabled"))
                    {
                        return;
                    }
                    // propagate value to the children
                    mChildren?.ForEach(x => ((Node)x).FirePropChanged("IsEnabled"));
                }
            }

            public virtual bool IsPicked
            {
                get => mStates.HasFlag(ES.Picked);
                set => SetState(ES.Picked, value, "IsPicked");
            }

            /// <summary>
            /// Tells whether if this node is selected
            /// </summary>
            public bool IsSelected
            {
                get => mStates.HasFlag(ES.Selected);
                set => SetState(ES.Selected, value, "IsSelected");
            }

            /// <summary>
            /// Tells whether if this node is virtual
            /// </summary>
            private bool IsVirtual => mStates.HasFlag(ES.Lazy);

            /// <summary>
            /// Loads child nodes if this node is lazy
            /// </summary>
            protected virtual void LoadChildren()
            {
                // no default implementation
            }

            /// <summary>
            /// Returns the derived node's root
            /// (the node used to initialize this tree)
            /// </summary>
            /// <returns></returns>
            public ITreeNode GetRoot()
            {
                var it = (ITreeNode)this;
                while (it.Parent != null)
                {
                    it = it.Parent;
                }
                return it;
            }

            /// <summary>
            /// Updates internal states (internally used in TreeNode only)
            /// </summary>
            /// <param name="what"></param>
            /// <param name="value"></param>
            /// <param name="prop"></param>
            private bool SetState(ES what, bool value, string prop)
            {
                // Returns true only when the flag actually changed, so change notifications fire
                // once per real transition.
                if (mStates.HasFlag(what) == value)
                {
                    return false;
                }
                if (value)
                {
                    mStates |= what;
                }
                else
                {
                    mStates &= ~what;
                }
                Changed(prop);
                return true;
            }

            private void FirePropChanged(string prop) => Changed(prop);

            private void HandleSingleChildPick(object sender, PropertyChangedEventArgs e)
            {
                // A child report of IsPicked, whether set or cleared, leaves that child as the
                // only picked one; unpicking the sole picked child therefore picks it again.
                if (!SingleChildPick || sender is not ITreeNode node) return;
                if (e.PropertyName != "IsPicked") return;

                // detach all handlers
                mChildren.ForEach(x=>x.PropertyChanged -= HandleSingleChildPick);
                if (!node.IsPicked) node.IsPicked = true;
                mChildren.Where(x => x != node).ForEach(x => x.IsPicked = false);
                mChildren.ForEach(x => x.PropertyChanged += HandleSingleChildPick);
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// Implements (non-lazy) root node
        /// </summary>
        private class RootNode : Node
        {
            /// <summary>
            /// The root is a level 0 holder with no parent; the supplied node is expanded and
            /// becomes its only child.
            /// </summary>
            public RootNode(ITreeNode item) : base(null)
            {
                IsExpanded = true;
                item.IsExpanded = true; 
                Children.Add(item);
            }

            public RootNode(IEnumerable<ITreeNode> items):base(null)
            {
                IsExpanded = true;
                // Nodes in the collection are added as they are, without being expanded.
                items.ForEach(i => Children.Add(i));
            }
        }
    }
}
