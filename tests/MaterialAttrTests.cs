/*
 * Checks that UserControl1.UpdateData fills six text boxes from the MaterialDef row matching the
 * element's floor and component, and empties the material boxes when no row matches. Two rows are
 * seeded for the model's project id in sy_bim.db, UpdateData runs on two elements, and the rows
 * are deleted in finally so every run starts from the same table.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Pretreatment.MaterialSet;
using Xunit;

namespace PelvaRex.Tests
{
    // MaterialAttrFormExternalHandler.Execute is not tested: it reaches the control through the WPF
    // page MaterialAttrForm.materialAttrForm, and WPF does not run here.
    public class MaterialAttrTests
    {
        /// <summary>
        /// Finds each box by name, searching nested controls; Single fails the test if a name is
        /// missing or found twice, and the array order is the order the assertions compare.
        /// </summary>
        private static string[] Shown(UserControl1 control) =>
            new[] { "txtLevel", "txtType", "txtConcreteType", "txtConcreteGrade", "txtMortarType", "txtMortarGrade" }
                .Select(name => control.Controls.Find(name, true).Single().Text).ToArray();

        [Fact]
        public void UpdateData_ShowsTheRowOfTheComponentAndFloor_ElseEmpty()
        {
            var modelPath = Path.Combine(GlobalSet.ModulePath, "..", "..", "..", "..", "example", "model.json");
            var doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(modelPath);
            var projId = SqliteHelp.GetRvtProjId(Path.GetFileName(modelPath));
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;"))
            {
                conn.Open();
                // The leading delete clears rows a failed earlier run left for this project; the
                // second row is also on 1F but lists only 楼板, so a 楼板 on 2F must not match it.
                var cmd = new SQLiteCommand("delete from MaterialDef where proj_id = @p; insert into MaterialDef (floor_name, components, concrete_type, concrete_grade, mortar_type, mortar_grade, proj_id) values ('1F', '矩形柱,砌体墙', '商品混凝土', 'C30', '混合砂浆', 'M7.5', @p), ('1F', '楼板', 'x', 'x', 'x', 'x', @p)", conn);
                cmd.Parameters.AddWithValue("@p", projId);
                cmd.ExecuteNonQuery();
                try
                {
                    var control = new UserControl1();
                    // wall 1001: 砌体墙 on 1F
                    control.UpdateData(doc.GetElement(new ElementId(1001)));
                    Assert.Equal(new[] { "1F", "com", "商品混凝土", "C30", "混合砂浆", "M7.5" }, Shown(control));
                    // floor 1003: 楼板 on 2F, the 楼板 row is for 1F only
                    control.UpdateData(doc.GetElement(new ElementId(1003)));
                    // The floor box still shows the element's own floor while every material box
                    // is emptied.
                    Assert.Equal(new[] { "2F", "", "", "", "", "" }, Shown(control));
                }
                finally
                {
                    // fails with "database is locked" while UpdateData leaves a read unfinished
                    var del = new SQLiteCommand("delete from MaterialDef where proj_id = @p", conn);
                    del.Parameters.AddWithValue("@p", projId);
                    del.ExecuteNonQuery();
                }
            }
        }
    }
}
