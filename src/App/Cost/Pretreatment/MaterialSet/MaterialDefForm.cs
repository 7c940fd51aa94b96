/*
 * Edits the current project's MaterialDef records in a grid bound to a DataTable. Side lists show
 * the document's level names and the component names from MaterialDef.xml. The table is filled
 * once from sy_bim.db when the form opens. Saving deletes all records of the project and inserts
 * every remaining row in one transaction, then accepts the table's changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace PelvaRex.App.Cost.Pretreatment.MaterialSet
{
    /// <summary>
    /// 材料定义：本项目的 MaterialDef 记录（楼层、构件以逗号分隔，“所有楼层”表示全部楼层）
    /// </summary>
    public class MaterialDefForm : Form
    {
        private readonly UIDocument uiDoc;

        private readonly int projId;

        private readonly DataTable dtMaterialDef = new DataTable();

        public DataGridView dgvMaterialDef;

        public ListBox lstLevel;

        public ListBox lstComponent;

        public Button btnSave;

        public Button btnCancel;

        public MaterialDefForm(UIDocument uiDoc)
        {
            this.uiDoc = uiDoc;
            // The project ID is looked up from the document's file name and limits both the load
            // and the save to that project.
            projId = SqliteHelp.GetRvtProjId(Path.GetFileName(uiDoc.Document.PathName));
            Text = "材料定义";
            Width = 900;
            Height = 480;
            StartPosition = FormStartPosition.CenterScreen;

            dgvMaterialDef = new DataGridView { Name = "dgvMaterialDef", Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoGenerateColumns = false, BackgroundColor = System.Drawing.SystemColors.Window };
            lstLevel = new ListBox { Name = "lstLevel", Dock = DockStyle.Fill };
            lstComponent = new ListBox { Name = "lstComponent", Dock = DockStyle.Fill };
            btnSave = new Button { Name = "btnSave", Text = "保存", Width = 80 };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Name = "btnCancel", Text = "取消", Width = 80 };
            btnCancel.Click += (s, e) => Close();

            var side = new TableLayoutPanel { Dock = DockStyle.Right, Width = 200, RowCount = 4 };
            side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            side.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            side.Controls.Add(new Label { Text = "楼层", AutoSize = true }, 0, 0);
            side.Controls.Add(lstLevel, 0, 1);
            side.Controls.Add(new Label { Text = "构件", AutoSize = true }, 0, 2);
            side.Controls.Add(lstComponent, 0, 3);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            panel.Controls.Add(btnCancel);
            panel.Controls.Add(btnSave);
            Controls.Add(dgvMaterialDef);
            Controls.Add(side);
            Controls.Add(panel);
            CancelButton = btnCancel;

            LoadNames();
            LoadMaterialDef();
        }

        /// <summary>
        /// 文档的楼层名称和 MaterialDef.xml 的构件名称
        /// </summary>
        private void LoadNames()
        {
            // "所有楼层" comes first, followed by the level names from lowest to highest elevation.
            lstLevel.Items.Add("所有楼层");
            foreach (Level level in _Collector.GetElements(uiDoc.Document, typeof(Level), null).Cast<Level>().OrderBy(l => l.Elevation))
            {
                lstLevel.Items.Add(level.Name);
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(GlobalSet.ConfigPath, "MaterialDef.xml"));
            foreach (XmlNode group in xmlDoc.ChildNodes[0].ChildNodes)
            {
                foreach (XmlNode item in group.ChildNodes)
                {
                    // Component names from all groups go into one flat list, in file order.
                    lstComponent.Items.Add(item.Attributes["text"].Value);
                }
            }
        }

        private SQLiteConnection OpenConnection()
        {
            // Each call opens a new connection, which the caller must dispose.
            var conn = new SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;");
            conn.Open();
            return conn;
        }

        private void LoadMaterialDef()
        {
            using (var conn = OpenConnection())
            {
                // Ordering by id keeps rows in the order they were last saved, because saving
                // reinserts them in table order.
                var sql = "select floor_name, components, concrete_type, concrete_grade, mortar_type, mortar_grade from MaterialDef where proj_id = @projId order by id";
                var cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@projId", projId);
                using (var reader = cmd.ExecuteReader())
                {
                    dtMaterialDef.Load(reader);
                }
            }
            string[] headers = { "楼层", "构件", "混凝土种类", "混凝土标号", "砂浆种类", "砂浆标号" };
            for (int i = 0; i < headers.Length; i++)
            {
                // Headers are matched to columns by index, so the headers array must follow the
                // select's column order. With AutoGenerateColumns off, only these six columns
                // appear.
                dgvMaterialDef.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = dtMaterialDef.Columns[i].ColumnName, HeaderText = headers[i] });
            }
            dgvMaterialDef.DataSource = dtMaterialDef;
        }

        // 保存：替换本项目的全部记录
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                dgvMaterialDef.EndEdit();
                using (var conn = OpenConnection())
                using (var trans = conn.BeginTransaction())
                {
                    // Deleting every record of the project first makes the save a full
                    // replacement; rows removed in the grid are simply not inserted again.
                    var del = new SQLiteCommand("delete from MaterialDef where proj_id = @projId", conn, trans);
                    del.Parameters.AddWithValue("@projId", projId);
                    del.ExecuteNonQuery();
                    foreach (DataRow dr in dtMaterialDef.Rows)
                    {
                        // Fields of a deleted DataRow cannot be read, so such rows are skipped;
                        // for example, three rows with one deleted give two inserts.
                        if (dr.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }
                        var sql = "insert into MaterialDef (floor_name, components, concrete_type, concrete_grade, mortar_type, mortar_grade, proj_id) "
                            + "values (@floor_name, @components, @concrete_type, @concrete_grade, @mortar_type, @mortar_grade, @projId)";
                        var cmd = new SQLiteCommand(sql, conn, trans);
                        foreach (DataColumn col in dtMaterialDef.Columns)
                        {
                            // Parameter names come from the DataTable column names, which the
                            // select produced and which equal the insert's placeholders. Empty
                            // cells pass DBNull and are stored as NULL.
                            cmd.Parameters.AddWithValue("@" + col.ColumnName, dr[col]);
                        }
                        cmd.Parameters.AddWithValue("@projId", projId);
                        cmd.ExecuteNonQuery();
                    }
                    // If anything throws before this, the transaction is disposed uncommitted and
                    // the delete is rolled back together with any inserts.
                    trans.Commit();
                }
                // AcceptChanges runs only after a commit. It drops deleted rows and resets row
                // states, so the table matches what was stored.
                dtMaterialDef.AcceptChanges();
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
            }
        }
    }
}
