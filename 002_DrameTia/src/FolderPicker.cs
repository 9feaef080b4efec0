/*
 * Lets the user pick a target folder from a flat list of FolderNode records, where each record
 * names its parent by id. LoadFolders indexes the list into _byId and a parent-to-children map
 * _kids, and hangs folders with an empty or unknown parent under a synthetic "root" node. Rebuild
 * fills the TreeView from those maps. With an empty search box it shows the full nested tree; with
 * a search term it shows a flat list of matching folders labelled with their ancestor path.
 * Selecting a node copies its Tag into SelectedId, and OK closes with DialogResult.OK only when
 * SelectedId is non-empty.
 */
namespace SyraBex.AddinClient
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using SyraBex.Shared;

    /// <summary>一个目录节点。</summary>
    internal sealed class FolderNode
    {
        internal string Id;
        internal string Title;
        /// <summary>
        /// An empty or unknown ParentId puts the folder directly under root.
        /// </summary>
        internal string ParentId;
    }

    /// <summary>
    /// 选择文件夹弹窗(「另存为」「移动到」复用):标题/说明、搜索框、文件夹树(支持下钻)。
    /// </summary>
    internal sealed class FolderPickerDialog : CardDialog
    {
        private readonly TextBox _search;
        private readonly TreeView _tree;
        private readonly Label _empty;

        /// <summary>选中的目录编号;"root" 表示"我的文件"根,"" 表示未选择。</summary>
        internal string SelectedId { get; private set; }

        /// <summary>
        /// Input folders in order, minus nulls, empty ids, duplicates and the "root" id. The search
        /// scans this list.
        /// </summary>
        private readonly List<FolderNode> _all = new List<FolderNode>();
        /// <summary>
        /// Lookup by id, including the synthetic root; parent resolution and PathOf depend on it.
        /// </summary>
        private readonly Dictionary<string, FolderNode> _byId = new Dictionary<string, FolderNode>(StringComparer.Ordinal);
        /// <summary>
        /// Children of each parent id, in input order. AddKids walks this map to build the nested
        /// tree.
        /// </summary>
        private readonly Dictionary<string, List<FolderNode>> _kids = new Dictionary<string, List<FolderNode>>(StringComparer.Ordinal);

        internal FolderPickerDialog(float scale, string title, string tip, string okLabel, List<FolderNode> folders, string rootTitle)
            : base(scale, title, DpiScale.Px(400, scale), DpiScale.Px(430, scale))
        {
            int tipH = DpiScale.Px(36, scale);
            int searchH = DpiScale.Px(26, scale);
            int gap = DpiScale.Px(8, scale);

            Label tipLbl = new Label
            {
                Text = tip ?? "",
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(0, 0),
                Size = new Size(this.Body.Width, tipH),
                ForeColor = Color.FromArgb(78, 89, 99),
            };

            this._search = new TextBox
            {
                Location = new Point(0, tipH + gap),
                Size = new Size(this.Body.Width, searchH),
                BorderStyle = BorderStyle.FixedSingle,
            };

            // The tree fills the body height left under the tip and search box, but is never
            // shorter than 60px.
            this._tree = new TreeView
            {
                Location = new Point(0, tipH + gap + searchH + gap),
                Size = new Size(this.Body.Width, Math.Max(60, this.Body.Height - (tipH + gap + searchH + gap))),
                HideSelection = false,
                FullRowSelect = true,
                ShowLines = false,
                Scrollable = true,
                BorderStyle = BorderStyle.FixedSingle,
            };

            this._empty = new Label
            {
                Text = "未找到匹配的文件夹",
                AutoSize = false,
                Location = new Point(0, this._tree.Top + DpiScale.Px(10, scale)),
                Size = new Size(this.Body.Width, DpiScale.Px(20, scale)),
                ForeColor = Color.FromArgb(154, 163, 173),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
            };

            this.Body.Controls.Add(tipLbl);
            this.Body.Controls.Add(this._search);
            this.Body.Controls.Add(this._tree);
            this.Body.Controls.Add(this._empty);
            // Brought to front so the no-match label draws over the tree it overlaps.
            this._empty.BringToFront();

            // Each edit of the search text rebuilds the tree from the stored maps; nothing is
            // loaded again.
            this._search.TextChanged += (s, e) => this.Rebuild(this._search.Text);
            // Nodes carry the folder id in Tag, so SelectedId becomes "root" or a folder id. A
            // node without a string Tag gives "".
            this._tree.AfterSelect += (s, e) => { this.SelectedId = e.Node != null && e.Node.Tag is string ? (string)e.Node.Tag : ""; };

            CardButton ok = new CardButton(CardButtonStyle.Primary, string.IsNullOrEmpty(okLabel) ? "确定" : okLabel, scale);
            ok.Click += (s, e) =>
            {
                if (string.IsNullOrEmpty(this.SelectedId))
                {
                    NativeDialogs.Error(this, "请选择目标文件夹");
                    return;
                }

                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            CardButton cancel = new CardButton(CardButtonStyle.Ghost, "取消", scale);
            cancel.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            this.AddButtons(ok, cancel);

            // Folders are loaded last because LoadFolders ends in Rebuild, which needs _tree and
            // _empty to exist and sets SelectedId.
            this.LoadFolders(folders, rootTitle);
        }

        private void LoadFolders(List<FolderNode> folders, string rootTitle)
        {
            // Root is always created here. An input entry with id "root" only replaces its title,
            // and only when that title is non-empty.
            FolderNode root = new FolderNode { Id = "root", Title = string.IsNullOrEmpty(rootTitle) ? "我的文件" : rootTitle };
            this._byId["root"] = root;
            this._all.Clear();
            this._kids.Clear();

            if (folders != null)
            {
                foreach (FolderNode f in folders)
                {
                    if (f == null || string.IsNullOrEmpty(f.Id))
                    {
                        continue;
                    }

                    if (string.Equals(f.Id, "root", StringComparison.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(f.Title))
                        {
                            root.Title = f.Title;
                        }

                        continue;
                    }

                    // When ids repeat, the first entry wins and later ones are dropped.
                    if (!this._byId.ContainsKey(f.Id))
                    {
                        this._byId[f.Id] = f;
                        this._all.Add(f);
                    }
                }
            }

            foreach (FolderNode f in this._all)
            {
                // A missing parent falls back to root; a folder with ParentId "x" and no folder
                // "x" is listed at the top level.
                string p = string.IsNullOrEmpty(f.ParentId) ? "root" : f.ParentId;
                if (!this._byId.ContainsKey(p))
                {
                    p = "root";
                }

                List<FolderNode> list;
                if (!this._kids.TryGetValue(p, out list))
                {
                    list = new List<FolderNode>();
                    this._kids[p] = list;
                }

                list.Add(f);
            }

            this.Rebuild("");
        }

        /// <summary>
        /// A folder with no children gets a new empty list instead of null, so callers can loop
        /// over the result directly.
        /// </summary>
        private List<FolderNode> KidsOf(string id)
        {
            List<FolderNode> list;
            return this._kids.TryGetValue(id, out list) ? list : new List<FolderNode>();
        }

        /// <summary>
        /// Returns the ancestor titles of a folder, outermost first, without the folder itself or
        /// root. For root &gt; A &gt; B &gt; C, PathOf(C) gives "A / B", and a top-level folder
        /// gives "". The walk stops at root, at an empty or unknown parent, or after 64 steps, so a
        /// parent loop in the data cannot make it run forever.
        /// </summary>
        private string PathOf(string id)
        {
            List<string> parts = new List<string>();
            string cur = id != null && this._byId.TryGetValue(id, out FolderNode node) ? (node.ParentId ?? "") : "";
            for (int guard = 0; guard < 64; guard++)
            {
                if (string.IsNullOrEmpty(cur) || cur == "root" || !this._byId.TryGetValue(cur, out FolderNode p))
                {
                    break;
                }

                parts.Insert(0, p.Title ?? "");
                cur = p.ParentId;
            }

            return string.Join(" / ", parts.ToArray());
        }

        private void Rebuild(string keyword)
        {
            string kw = (keyword ?? "").Trim();
            // Captured before clearing, because assigning SelectedNode below raises AfterSelect
            // and overwrites SelectedId.
            string keep = this.SelectedId;
            // Redraw is held off during the rebuild, and EndUpdate in finally resumes it even if
            // building throws.
            this._tree.BeginUpdate();
            try
            {
                this._tree.Nodes.Clear();
                this._empty.Visible = false;

                if (kw.Length == 0)
                {
                    FolderNode root;
                    if (!this._byId.TryGetValue("root", out root))
                    {
                        root = new FolderNode { Id = "root", Title = "我的文件" };
                    }

                    TreeNode rootNode = new TreeNode(string.IsNullOrEmpty(root.Title) ? "我的文件" : root.Title) { Tag = "root" };
                    this._tree.Nodes.Add(rootNode);
                    this.AddKids(rootNode, "root", 0);
                    rootNode.Expand();
                    // Reselects the previous choice if it is still in the tree; otherwise root is
                    // selected.
                    TreeNode hit = string.IsNullOrEmpty(keep) ? null : this.FindNode(keep);
                    this._tree.SelectedNode = hit ?? rootNode;
                }
                else
                {
                    int matches = 0;
                    // Only _all is searched, so root never appears as a result. A match is a
                    // case-insensitive substring test on the title, and untitled folders never
                    // match.
                    foreach (FolderNode f in this._all)
                    {
                        if (string.IsNullOrEmpty(f.Title))
                        {
                            continue;
                        }

                        if (f.Title.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        string path = this.PathOf(f.Id);
                        // Searching "c" finds C under A > B and labels it "A / B / C"; a top-level
                        // match shows only its title.
                        string label = string.IsNullOrEmpty(path) ? f.Title : path + " / " + f.Title;
                        this._tree.Nodes.Add(new TreeNode(label) { Tag = f.Id });
                        matches++;
                    }

                    this._empty.Visible = matches == 0;
                    if (matches > 0)
                    {
                        // Keeps the previous choice if it is among the matches, otherwise selects
                        // the first match.
                        TreeNode hit = keep != null ? this.FindNode(keep) : null;
                        this._tree.SelectedNode = hit ?? this._tree.Nodes[0];
                    }
                }

                // With no matches nothing is selected, so SelectedId is cleared and OK will refuse
                // to close.
                if (this._tree.SelectedNode == null)
                {
                    this.SelectedId = "";
                }
            }
            finally
            {
                this._tree.EndUpdate();
            }
        }

        /// <summary>
        /// Adds the children of id under parent depth-first, in input order. Recursion stops beyond
        /// depth 64, so a parent loop in the data cannot recurse without end.
        /// </summary>
        private void AddKids(TreeNode parent, string id, int depth)
        {
            if (depth > 64)
            {
                return;
            }

            foreach (FolderNode f in this.KidsOf(id))
            {
                TreeNode node = new TreeNode(string.IsNullOrEmpty(f.Title) ? "未命名文件夹" : f.Title) { Tag = f.Id };
                parent.Nodes.Add(node);
                this.AddKids(node, f.Id, depth + 1);
            }
        }

        private TreeNode FindNode(string id)
        {
            return FindNode(this._tree.Nodes, id);
        }

        /// <summary>
        /// Depth-first search comparing Tag by ordinal rules; it returns the first match and skips
        /// nodes whose Tag is not a string.
        /// </summary>
        private static TreeNode FindNode(TreeNodeCollection nodes, string id)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Tag is string && string.Equals((string)n.Tag, id, StringComparison.Ordinal))
                {
                    return n;
                }

                TreeNode hit = FindNode(n.Nodes, id);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }
    }
}
