/*
 * Shows a modal dialog for picking a file or directory on one drive from a tree view that loads
 * one level at a time. The constructor creates a root node for the drive and lists its top level.
 * Clicking a node reloads that node's direct children. The two-argument constructor walks an
 * initial path down from the root and loads each level it passes through. Path returns the
 * selected node's full path for the caller to read after the dialog closes. Entries whose names
 * end with either config file name are left out of the tree.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Web.UI;
using System.Security.Principal;

namespace ShadowCopyCloner
{
    public class SCCFileSystemBrowser : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SCCFileSystemBrowser));
            this.cancelButton = new System.Windows.Forms.Button();
            this.addButton = new System.Windows.Forms.Button();
            this.treeView = new System.Windows.Forms.TreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            //
            // cancelButton
            //
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(547, 419);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            //
            // addButton
            //
            this.addButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.addButton.Location = new System.Drawing.Point(466, 419);
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(75, 23);
            this.addButton.TabIndex = 2;
            this.addButton.Text = "Add";
            this.addButton.UseVisualStyleBackColor = true;
            //
            // treeView
            //
            this.treeView.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.treeView.ImageIndex = 0;
            this.treeView.ImageList = this.imageList;
            this.treeView.Location = new System.Drawing.Point(12, 12);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = 0;
            this.treeView.ShowNodeToolTips = true;
            this.treeView.ShowPlusMinus = false;
            this.treeView.Size = new System.Drawing.Size(610, 401);
            this.treeView.TabIndex = 3;
            this.treeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView_NodeMouseClick);
            //
            // imageList
            //
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "folder");
            this.imageList.Images.SetKeyName(1, "file");
            //
            // SCCFileSystemBrowser
            //
            this.AcceptButton = this.addButton;
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(634, 454);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SCCFileSystemBrowser";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose File or Directory";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button addButton;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.ImageList imageList;

        #endregion

        /// <summary>
        /// Set only when the root was built without an exception. The two-argument constructor
        /// starts its walk from here.
        /// </summary>
        private TreeNode _root;

        public SCCFileSystemBrowser(string rootDrive)
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();
            // Any failure leaves the tree empty and _root null, and no error is shown.
            try
            {
                // Keeps only the text before the first colon, so "C:\" and "C:" both give a root
                // labelled "C:". Children then get full paths such as "C:\Windows" through the
                // tree's path separator.
                TreeNode root = new TreeNode(rootDrive.Split(':')[0] + ":");
                root.ImageKey = "folder";
                treeView.Nodes.Add(root);

                PopulateNode(root);
                root.Expand();
                _root = root;
            }
            catch (Exception ex)
            {
            }
        }

        public SCCFileSystemBrowser(string rootDrive, string initialPath)
            : this(rootDrive)
        {
            try
            {
                if (initialPath.Length > 0)
                {
                    // Each part must equal a child's label exactly, including letter case. A part
                    // with no match is skipped and the walk stays at the current node, so the
                    // selection ends at the deepest level found.
                    string[] parts = initialPath.Split('\\');
                    TreeNode parentNode = _root;
                    foreach (string part in parts)
                    {
                        foreach (TreeNode child in parentNode.Nodes)
                        {
                            if (child.Text == part)
                            {
                                parentNode = child;
                                PopulateNode(parentNode);
                                break;
                            }
                        }
                    }
                    treeView.SelectedNode = parentNode;
                    treeView.SelectedNode.EnsureVisible();
                }
            }
            catch (Exception ex)
            {
                // If anything throws, for example because _root was never set, the dialog opens
                // with nothing selected and Path returns null.
                treeView.SelectedNode = null;
            }
        }

        /// <summary>
        /// Returns the selected node's FullPath, which is the node labels joined by the tree's path
        /// separator, or null when nothing is selected. The setter discards any value.
        /// </summary>
        public string Path
        {
            get
            {
                if (treeView.SelectedNode != null)
                {
                    return treeView.SelectedNode.FullPath;
                }

                return null;
            }
            private set
            {
                // ignore
            }
        }

        /// <summary>
        /// Replaces a directory node's children with one level of entries, each given a folder or
        /// file image. A node whose path is not a directory is left unchanged. An exception stops
        /// the listing and keeps the entries added so far.
        /// </summary>
        private void PopulateNode(TreeNode node)
        {
            try
            {
                // Requests the backup privilege again before every listing.
                Utilities.SetPrivilege("SeBackupPrivilege", true);

                string path = node.FullPath;

                if (WELLEVIK.FileSystem.DirectoryExists(path))
                {
                    node.Nodes.Clear();
                    try
                    {
                        TreeNode child;
                        foreach (WELLEVIK.FileSystem.FSEntryInfo entry in WELLEVIK.FileSystem.GetEntries(path))
                        {
                            // Leaves out both config files, so they can never be picked.
                            if ((!(entry.Name.EndsWith(SccSourceConfig.FileName) || entry.Name.EndsWith(SccTargetConfig.FileName))))
                            {
                                child = node.Nodes.Add(entry.Name);
                                if (entry.IsDirectory)
                                {
                                    child.ImageKey = "folder";
                                }
                                else
                                {
                                    child.ImageKey = "file";
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clicking reloads the clicked node, so children appear only after a click, and a second
        /// click refreshes them.
        /// </summary>
        private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            PopulateNode(e.Node);
        }
    }
}
