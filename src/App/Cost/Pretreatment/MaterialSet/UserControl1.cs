/*
 * Shows an element's floor, type, concrete and mortar attributes in six read-only text boxes, laid
 * out as label and value rows of a two-column table, with a refresh button in the row below them.
 * The button only raises an external event. The boxes change only when UpdateData is called with
 * an element, and that call fills all six from one material-info lookup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace PelvaRex.App.Cost.Pretreatment.MaterialSet
{
    /// <summary>
    /// 显示所选构件的楼层、类型和材料
    /// </summary>
    public class UserControl1 : UserControl
    {
        /// <summary>
        /// Created once per control and raised again on every refresh click.
        /// </summary>
        private readonly ExternalEvent externalEvent;
        private readonly TableLayoutPanel table = new TableLayoutPanel();
        private TextBox txtLevel, txtType, txtConcreteType, txtConcreteGrade, txtMortarType, txtMortarGrade;
        private Button btnRefresh;

        public UserControl1()
        {
            // 外部事件须在Revit的API上下文中创建（面板在OnStartup中注册）
            externalEvent = ExternalEvent.Create(new MaterialAttrFormExternalHandler());

            table.Dock = DockStyle.Top;
            table.AutoSize = true;
            table.ColumnCount = 2;
            // The label column is fixed at 80 pixels and the value column takes all the remaining
            // width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtLevel = AddRow("楼层", "txtLevel");
            txtType = AddRow("类型", "txtType");
            txtConcreteType = AddRow("混凝土种类", "txtConcreteType");
            txtConcreteGrade = AddRow("混凝土标号", "txtConcreteGrade");
            txtMortarType = AddRow("砂浆种类", "txtMortarType");
            txtMortarGrade = AddRow("砂浆标号", "txtMortarGrade");

            btnRefresh = new Button { Name = "btnRefresh", Text = "刷新", Anchor = AnchorStyles.Left };
            // Raising the event only queues its handler for Revit to run, so the click itself
            // reads nothing from the model.
            btnRefresh.Click += (s, e) => externalEvent.Raise();
            // After the six AddRow calls RowCount is 6, so the button sits in column 1 of row 6
            // and RowCount becomes 7.
            table.Controls.Add(btnRefresh, 1, table.RowCount++);

            Padding = new Padding(3);
            Controls.Add(table);
        }

        /// <summary>
        /// Only the second Add increments RowCount, so the label and its box share one row; the
        /// first call uses row 0 and leaves RowCount at 1.
        /// </summary>
        private TextBox AddRow(string text, string name)
        {
            var label = new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
            var textBox = new TextBox { Name = name, ReadOnly = true, TabStop = false, Dock = DockStyle.Fill };
            table.Controls.Add(label, 0, table.RowCount);
            table.Controls.Add(textBox, 1, table.RowCount++);
            return textBox;
        }

        /// <summary>
        /// 显示构件的材料信息
        /// </summary>
        public void UpdateData(Element el)
        {
            // All six boxes are overwritten from this one lookup, so no value from an element
            // shown earlier stays visible.
            var info = new Tools().GetMaterialInfo(el);
            txtLevel.Text = info.Level;
            txtType.Text = info.Type;
            txtConcreteType.Text = info.ConcreteType;
            txtConcreteGrade.Text = info.ConcreteGrade;
            txtMortarType.Text = info.MortarType;
            txtMortarGrade.Text = info.MortarGrade;
        }
    }
}
