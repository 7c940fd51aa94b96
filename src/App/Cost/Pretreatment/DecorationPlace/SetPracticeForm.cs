/*
 * Edits the current project's practices and their bill items, kept in the Practice and
 * PracticeItem tables of sy_bim.db, and starts decoration placement for a chosen practice. Each
 * practice row keeps its items in its Tag as a list of object arrays in the item grid's column
 * order. ShowItems moves items between that Tag and the item grid whenever the current practice
 * changes, and saving first flushes the grid the same way. Placement hands the practice ID and
 * colour to an external event handler and raises the event, with the form disabled until it is
 * enabled again.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace PelvaRex.App.Cost.Pretreatment.DecorationPlace
{
    /// <summary>
    /// 设置做法：本项目的做法及其清单项，选中做法后在拾取的面上布置
    /// </summary>
    internal class SetPracticeForm : Form
    {
        /// <summary>
        /// 做法的部位：装修计算类名的前缀
        /// </summary>
        private static readonly string[] Places = { "Flooring", "Metope", "Ceiling", "Roof", "SkirtingLine", "Wainscot" };

        public CheckBox chkApplyCut;
        private DataGridView dgvPractice;
        private DataGridView dgvItem;
        private Button btnSave;
        private Button btnPlace;

        private int ProjId { get; set; }
        private string DbPath { get; set; }
        /// <summary>
        /// 读取时数据库中的做法ID，保存时不在表中的即删除
        /// </summary>
        private List<int> LoadedIds { get; set; }
        /// <summary>
        /// 清单项表当前显示的做法行（每个做法行的Tag存放它的清单项）
        /// </summary>
        private DataGridViewRow ItemsOwner { get; set; }
        private External_PlaceDecoration PlaceHandler { get; set; }
        private ExternalEvent PlaceEvent { get; set; }

        public SetPracticeForm(UIDocument uiDoc)
        {
            ProjId = SqliteHelp.GetRvtProjId(Path.GetFileName(uiDoc.Document.PathName));
            DbPath = Path.Combine(GlobalSet.ModulePath, "sy_bim.db");
            // 外部事件在窗体创建时（命令执行中）创建，布置时引发
            PlaceHandler = new External_PlaceDecoration();
            PlaceEvent = ExternalEvent.Create(PlaceHandler);

            // InitializeComponent must run first, because LoadPractices adds rows to the grids it
            // creates.
            InitializeComponent();
            LoadPractices();
        }

        /// <summary>
        /// The item grid's column names equal the PracticeItem fields, and their ValueTypes drive
        /// conversion on load. This column order therefore fixes the order of every stored item
        /// array: code, geo_property, has_steel_mesh, steel_diameter, steel_space.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "设置做法";
            ClientSize = new Size(820, 460);
            StartPosition = FormStartPosition.CenterScreen;

            dgvPractice = CreateGrid("dgvPractice", new Point(12, 30), new Size(360, 380), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left);
            dgvPractice.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", Visible = false });
            dgvPractice.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "做法名称" });
            var placeColumn = new DataGridViewComboBoxColumn { Name = "place", HeaderText = "部位" };
            placeColumn.Items.AddRange(Places);
            dgvPractice.Columns.Add(placeColumn);
            dgvPractice.Columns.Add(new DataGridViewTextBoxColumn { Name = "color", HeaderText = "颜色（双击修改）", ReadOnly = true });
            dgvPractice.DefaultValuesNeeded += (s, e) => e.Row.Cells["color"].Value = Color.Gray.ToArgb();
            dgvPractice.CurrentCellChanged += (s, e) => ShowItems();
            dgvPractice.CellFormatting += dgvPractice_CellFormatting;
            dgvPractice.CellDoubleClick += dgvPractice_CellDoubleClick;

            dgvItem = CreateGrid("dgvItem", new Point(384, 30), new Size(424, 380), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            dgvItem.Columns.Add(new DataGridViewTextBoxColumn { Name = "code", HeaderText = "清单编码", ValueType = typeof(string) });
            dgvItem.Columns.Add(new DataGridViewTextBoxColumn { Name = "geo_property", HeaderText = "厚度/遍数", ValueType = typeof(double) });
            dgvItem.Columns.Add(new DataGridViewCheckBoxColumn { Name = "has_steel_mesh", HeaderText = "钢丝网", ValueType = typeof(bool) });
            dgvItem.Columns.Add(new DataGridViewTextBoxColumn { Name = "steel_diameter", HeaderText = "钢丝直径", ValueType = typeof(double) });
            dgvItem.Columns.Add(new DataGridViewTextBoxColumn { Name = "steel_space", HeaderText = "钢丝间距", ValueType = typeof(double) });
            dgvItem.DefaultValuesNeeded += (s, e) =>
            {
                e.Row.Cells["has_steel_mesh"].Value = false;
                e.Row.Cells["geo_property"].Value = e.Row.Cells["steel_diameter"].Value = e.Row.Cells["steel_space"].Value = 0.0;
            };

            chkApplyCut = new CheckBox { Name = "chkApplyCut", Text = "扣减洞口", Location = new Point(12, 426), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            btnSave = new Button { Name = "btnSave", Text = "保存", Location = new Point(652, 422), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnSave.Click += btnSave_Click;
            btnPlace = new Button { Name = "btnPlace", Text = "布置", Location = new Point(733, 422), Size = new Size(75, 26), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnPlace.Click += btnPlace_Click;

            Controls.Add(new Label { Text = "做法", Location = new Point(12, 10), AutoSize = true });
            Controls.Add(new Label { Text = "做法清单项", Location = new Point(384, 10), AutoSize = true });
            Controls.AddRange(new Control[] { dgvPractice, dgvItem, chkApplyCut, btnSave, btnPlace });
        }

        private static DataGridView CreateGrid(string name, Point location, Size size, AnchorStyles anchor)
        {
            return new DataGridView
            {
                Name = name,
                Location = location,
                Size = size,
                Anchor = anchor,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                MultiSelect = false,
                RowHeadersWidth = 24,
                BackgroundColor = SystemColors.Window,
            };
        }

        /// <summary>
        /// 读取本项目的做法及其清单项
        /// </summary>
        private void LoadPractices()
        {
            LoadedIds = new List<int>();
            var con = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
            con.Open();
            try
            {
                var cmd = new SQLiteCommand("select id, name, place, color from Practice where proj_id = @proj_id", con);
                cmd.Parameters.AddWithValue("@proj_id", ProjId);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Values are added in column order id, name, place, color. The empty list in
                    // Tag lets the item query append to any practice and gives a practice without
                    // items an empty grid.
                    var row = dgvPractice.Rows[dgvPractice.Rows.Add(Convert.ToInt32(reader["id"]), reader["name"], reader["place"], Convert.ToInt32(reader["color"]))];
                    row.Tag = new List<object[]>();
                    LoadedIds.Add((int)row.Cells["id"].Value);
                }
                reader.Close();
                cmd = new SQLiteCommand("select practice_id, code, geo_property, has_steel_mesh, steel_diameter, steel_space from PracticeItem " +
                    "where practice_id in (select id from Practice where proj_id = @proj_id)", con);
                cmd.Parameters.AddWithValue("@proj_id", ProjId);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // practice_id is converted to int so that Equals compares it by value with the
                    // boxed int id in the cell. The subquery returns only items of this project's
                    // practices, and each of those already has a row.
                    var owner = dgvPractice.Rows.Cast<DataGridViewRow>().First(r => Equals(r.Cells["id"].Value, Convert.ToInt32(reader["practice_id"])));
                    // 按清单项表各列的值类型取值，空值为null
                    ((List<object[]>)owner.Tag).Add(dgvItem.Columns.Cast<DataGridViewColumn>()
                        .Select(c => reader[c.Name] is DBNull ? null : Convert.ChangeType(reader[c.Name], c.ValueType)).ToArray());
                }
                reader.Close();
            }
            finally
            {
                con.Close();
            }
            ShowItems();
        }

        /// <summary>
        /// 清单项表改为显示当前做法的清单项，先把表中的清单项存回原来的做法行
        /// </summary>
        private void ShowItems()
        {
            if (ItemsOwner != null)
            {
                // Writing the grid back before switching keeps item edits per practice. The
                // new-row placeholder is excluded, so it never becomes a stored item.
                ItemsOwner.Tag = dgvItem.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ToList();
            }
            // Returning when the current row is unchanged makes a call a plain flush, which
            // SavePractices relies on.
            if (ItemsOwner == dgvPractice.CurrentRow) return;
            ItemsOwner = dgvPractice.CurrentRow;
            dgvItem.Rows.Clear();
            foreach (var item in ItemsOwner?.Tag as List<object[]> ?? new List<object[]>())
            {
                dgvItem.Rows.Add(item);
            }
        }

        /// <summary>
        /// 把做法写回数据库（已有的做法保留ID，布置的构件名中用到），清单项按做法重写（同一事务）
        /// </summary>
        private void SavePractices()
        {
            // EndEdit commits a cell still being edited, and ShowItems then copies the item grid
            // into the current practice's Tag, so unfinished edits are saved too.
            dgvPractice.EndEdit();
            dgvItem.EndEdit();
            ShowItems();
            var rows = dgvPractice.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
            var con = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
            con.Open();
            var tran = con.BeginTransaction();
            try
            {
                // OfType<int> drops the null IDs of unsaved rows. For example, loaded IDs 3, 5 and
                // 7 with rows 3, 7 and one new row delete practice 5 and its items.
                foreach (var id in LoadedIds.Except(rows.Select(r => r.Cells["id"].Value).OfType<int>()))
                {
                    Execute(con, "delete from PracticeItem where practice_id = @id; delete from Practice where id = @id and proj_id = @proj_id", new[] { "id" }, new object[] { id });
                }
                foreach (var row in rows)
                {
                    var names = new[] { "id", "name", "place", "color" };
                    var values = names.Select(n => row.Cells[n].Value).ToArray();
                    if (row.Cells["id"].Value == null)
                    {
                        Execute(con, "insert into Practice (proj_id, name, place, color) values (@proj_id, @name, @place, @color)", names, values);
                        // last_insert_rowid returns the ID just created on this connection.
                        // Writing it into the cell gives the item inserts below, and later
                        // placements, the practice's database ID.
                        row.Cells["id"].Value = Convert.ToInt32(new SQLiteCommand("select last_insert_rowid()", con).ExecuteScalar());
                    }
                    else
                    {
                        Execute(con, "update Practice set name = @name, place = @place, color = @color where id = @id and proj_id = @proj_id", names, values);
                    }
                    // Items are rewritten as a whole: all old items of the practice are deleted,
                    // then every array in the Tag is inserted.
                    Execute(con, "delete from PracticeItem where practice_id = @id", new[] { "id" }, new[] { row.Cells["id"].Value });
                    foreach (var item in row.Tag as List<object[]> ?? new List<object[]>())
                    {
                        // The parameter names are id followed by the item grid's column names,
                        // matched by position with the practice ID followed by the item array.
                        Execute(con, "insert into PracticeItem (practice_id, code, geo_property, has_steel_mesh, steel_diameter, steel_space) " +
                            "values (@id, @code, @geo_property, @has_steel_mesh, @steel_diameter, @steel_space)",
                            new[] { "id" }.Concat(dgvItem.Columns.Cast<DataGridViewColumn>().Select(c => c.Name)).ToArray(), new[] { row.Cells["id"].Value }.Concat(item).ToArray());
                    }
                }
                tran.Commit();
                // LoadedIds is refreshed only after the commit, so the next save compares against
                // what the database now holds.
                LoadedIds = rows.Select(r => (int)r.Cells["id"].Value).ToList();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// 执行参数化的SQL：@名称 取对应的值（空值写为NULL），@proj_id 为本项目ID
        /// </summary>
        private void Execute(SQLiteConnection con, string sql, string[] names, object[] values)
        {
            // @proj_id is bound on every command, even when the SQL has no such placeholder; names
            // and values are paired by index.
            var cmd = new SQLiteCommand(sql, con);
            cmd.Parameters.AddWithValue("@proj_id", ProjId);
            for (int i = 0; i < names.Length; i++)
            {
                cmd.Parameters.AddWithValue("@" + names[i], values[i] ?? DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 布置时禁用窗体，布置结束后（External_PlaceDecoration）再启用
        /// </summary>
        public void SetFormStatus(bool status)
        {
            Enabled = status;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                SavePractices();
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
            }
        }

        private void btnPlace_Click(object sender, EventArgs e)
        {
            // 未保存的做法没有数据库ID，布置的构件名（bf_Decorate_ID）对应不到做法
            var row = dgvPractice.CurrentRow;
            if (row == null || row.Cells["id"].Value == null)
            {
                Common.ShowExceptionMsg("请先选择已保存的做法");
                return;
            }
            PlaceHandler.InvokeForm = this;
            // The handler reads these values when the event runs, so they must be set before
            // Raise.
            PlaceHandler.PracticeInfo = new PracticeInfo { Id = (int)row.Cells["id"].Value, ColorNumber = Convert.ToInt32(row.Cells["color"].Value) };
            // With the form disabled, the user cannot edit or start another placement while the
            // raised event is pending or running.
            SetFormStatus(false);
            PlaceEvent.Raise();
        }

        private void dgvPractice_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (dgvPractice.Columns[e.ColumnIndex].Name == "color" && e.Value is int colorNumber)
            {
                // The color column holds an ARGB int, shown as the cell's background, also when
                // selected, with no text.
                e.CellStyle.BackColor = e.CellStyle.SelectionBackColor = Common.GetColor(colorNumber);
                e.Value = string.Empty;
                e.FormattingApplied = true;
            }
        }

        private void dgvPractice_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || dgvPractice.Columns[e.ColumnIndex].Name != "color") return;
            var cell = dgvPractice.Rows[e.RowIndex].Cells[e.ColumnIndex];
            var dialog = new ColorDialog { Color = Common.GetColor(Convert.ToInt32(cell.Value)) };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Storing ToArgb keeps the value an int, which CellFormatting and the saved color
                // field expect.
                cell.Value = dialog.Color.ToArgb();
            }
        }
    }
}
