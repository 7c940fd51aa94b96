/*
 * Builds a checkable tree of component groups from MaterialDef.xml, where each component lists the
 * project's element types that match its name. Checked types get the component code written into
 * their "构件分类编码" parameter. Matched types start checked, and a further "未匹配" branch lists every
 * collected type unchecked, with any code it already carries. Checking a node by hand sets its
 * whole subtree the same way, and OK writes all checked type nodes in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaRex.App.Cost.Pretreatment.FastCode;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace PelvaRex.App.Cost.Pretreatment.IntelligenceCode
{
    /// <summary>
    /// 智能编码：按 MaterialDef.xml 的构件名称匹配族类型，勾选的类型写入“构件分类编码”
    /// </summary>
    public class IntelligenceCodeForm : Form
    {
        private readonly UIDocument uiDoc;

        public TreeView treeView1;

        public Button btnOK;

        public Button btnCancel;

        public IntelligenceCodeForm(UIDocument uiDoc)
        {
            this.uiDoc = uiDoc;
            Text = "智能编码";
            Width = 480;
            Height = 560;
            StartPosition = FormStartPosition.CenterScreen;

            treeView1 = new TreeView { Name = "treeView1", Dock = DockStyle.Fill, CheckBoxes = true };
            treeView1.AfterCheck += TreeView1_AfterCheck;
            btnOK = new Button { Name = "btnOK", Text = "确定", Width = 80 };
            btnOK.Click += BtnOK_Click;
            btnCancel = new Button { Name = "btnCancel", Text = "取消", Width = 80 };
            btnCancel.Click += (s, e) => Close();
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            panel.Controls.Add(btnCancel);
            panel.Controls.Add(btnOK);
            Controls.Add(treeView1);
            Controls.Add(panel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            LoadTree();
        }

        /// <summary>
        /// 分组 → 构件(编码) → 匹配的类型（默认勾选），其余类型放在“未匹配”下并显示当前编码
        /// </summary>
        private void LoadTree()
        {
            // Element types are gathered once from all elements of the document and reused for
            // both name matching and the "未匹配" branch.
            List<ElementType> elTypes = RevitTool.GetElementTypes(_Collector.GetElements(uiDoc.Document, null, null));

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(GlobalSet.ConfigPath, "MaterialDef.xml"));
            // The root element holds groups with a text attribute, and each group holds components
            // with code and text attributes.
            foreach (XmlNode group in xmlDoc.ChildNodes[0].ChildNodes)
            {
                TreeNode groupNode = treeView1.Nodes.Add(group.Attributes["text"].Value);
                foreach (XmlNode item in group.ChildNodes)
                {
                    string code = item.Attributes["code"].Value;
                    string text = item.Attributes["text"].Value;
                    TreeNode comNode = groupNode.Nodes.Add(text + "(" + code + ")");
                    foreach (ElementType elType in RevitTool.GetElementTypes(elTypes, text))
                    {
                        AddTypeNode(comNode, new MyTreeNode(elType.FamilyName + ":" + elType.Name, elType, code), true);
                    }
                    // Checked set in code raises AfterCheck with action Unknown, which the handler
                    // ignores, so these initial states do not spread. A component starts checked
                    // only when at least one type matched.
                    comNode.Checked = comNode.Nodes.Count > 0;
                }
                // A group starts checked only when all its components are; a group without
                // components is also checked, since All is true on an empty set.
                groupNode.Checked = groupNode.Nodes.Cast<TreeNode>().All(n => n.Checked);
            }

            TreeNode restNode = treeView1.Nodes.Add("未匹配");
            foreach (ElementType elType in elTypes)
            {
                MyTreeNode node = new MyTreeNode(elType.FamilyName + ":" + elType.Name, elType);
                TreeNode typeNode = AddTypeNode(restNode, node, false);
                if (!string.IsNullOrEmpty(node.Code))
                {
                    typeNode.Text += " (" + node.Code + ")";
                }
            }
            treeView1.ExpandAll();
        }

        private static TreeNode AddTypeNode(TreeNode parent, MyTreeNode myNode, bool check)
        {
            TreeNode node = parent.Nodes.Add(myNode.Name);
            node.Tag = myNode;
            node.Checked = check;
            return node;
        }

        // 勾选父节点时同时勾选其下所有节点
        private void TreeView1_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Only user actions cascade. Checks set by SetChildChecked arrive with action Unknown
            // and return here, so SetChildChecked alone does the recursion.
            if (e.Action == TreeViewAction.Unknown)
            {
                return;
            }
            SetChildChecked(e.Node);
        }

        private static void SetChildChecked(TreeNode node)
        {
            foreach (TreeNode child in node.Nodes)
            {
                child.Checked = node.Checked;
                SetChildChecked(child);
            }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // All writes share one transaction. If any write throws, Commit is not reached and
                // disposing the transaction rolls every write back.
                using (Transaction trans = new Transaction(uiDoc.Document, "智能编码"))
                {
                    trans.Start();
                    foreach (TreeNode root in treeView1.Nodes)
                    {
                        WriteCode(root);
                    }
                    trans.Commit();
                }
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
            }
        }

        // 勾选的类型写入编码
        private static void WriteCode(TreeNode node)
        {
            if (node.Checked && node.Tag is MyTreeNode myNode)
            {
                // Only type nodes carry a MyTreeNode in Tag, so group and component nodes are
                // skipped, while their children are still visited.
                _Parameter.SetParameter(myNode.ElType, "构件分类编码", myNode.Code, new List<BuiltInParameterGroup> { BuiltInParameterGroup.PG_DATA });
            }
            foreach (TreeNode child in node.Nodes)
            {
                WriteCode(child);
            }
        }
    }
}
