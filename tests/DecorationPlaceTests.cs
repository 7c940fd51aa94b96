/*
 * Drives the decoration-practice form end to end on copies of the sample model. Practices and
 * their items are entered in its grids, saved, read back and placed as decorations on picked
 * faces. Each test opens its own copy through OpenSampleModel and works the form only through the
 * grid and button helpers, so controls are reached by name. The placing test then checks the
 * DirectShapes in the document and what the civil quantity analysis counts for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaRex.App.Cost;
using PelvaRex.App.Cost.Pretreatment.DecorationPlace;
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.EndPoint;
using PelvaRex.RevitTools.SingleDoc;
using Xunit;

namespace PelvaRex.Tests
{
    public class DecorationPlaceTests
    {
        /// <summary>
        /// Packed ARGB value of the practice colour. The placing test expects the view overrides to
        /// read back its red, green and blue parts as 200, 30 and 40, and the saved practice to
        /// keep this exact int.
        /// </summary>
        private static readonly int Red = System.Drawing.Color.FromArgb(255, 200, 30, 40).ToArgb();

        /// <summary>
        /// The sample model under a new file name, so each test has a project of its own in sy_bim.db.
        /// </summary>
        private static UIApplication OpenSampleModel()
        {
            // Climbs four folders from GlobalSet.ModulePath to reach example/model.json.
            var sample = Path.Combine(GlobalSet.ModulePath, "..", "..", "..", "..", "example", "model.json");
            // A GUID in N format gives each call a file name that no earlier call used.
            var path = Path.Combine(Path.GetTempPath(), "deco_" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(sample, path);
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var doc = app.OpenDocumentFile(path);
            // The temporary copy is removed as soon as it has been opened, and the returned
            // application holds the opened document as its active one.
            File.Delete(path);
            return new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
        }

        /// <summary>
        /// Searches nested controls too. With no control of that name the [0] index throws, and a
        /// control of another type fails the cast, so a renamed control breaks the tests at once.
        /// </summary>
        private static DataGridView Grid(Form form, string name) => (DataGridView)form.Controls.Find(name, true)[0];

        /// <summary>
        /// PerformClick runs the button's Click handlers as a user click would.
        /// </summary>
        private static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        /// <summary>
        /// Adds a practice row and makes it the current one, so the item grid shows its items.
        /// </summary>
        private static DataGridViewRow AddPractice(Form form, string name, string place)
        {
            var practices = Grid(form, "dgvPractice");
            // Values go in column order, so the id cell stays null until a save fills it; both
            // tests read the id only after btnSave.
            var row = practices.Rows[practices.Rows.Add(null, name, place, Red)];
            practices.CurrentCell = row.Cells["name"];
            return row;
        }

        /// <summary>
        /// Keys each loop by the start points of its curves, rounded to 6 decimals so floating
        /// noise doesn't split equal vertices. As a set, the comparison ignores which vertex the
        /// loop starts at and which way it runs.
        /// </summary>
        private static HashSet<string> Points(CurveLoop loop) =>
            new HashSet<string>(loop.Select(c => c.GetEndPoint(0)).Select(p => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}"));

        /// <summary>
        /// Runs once with the cut option on and once with it off; only the wall decoration's
        /// opening and area depend on it.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SetPractice_PlacesTheTwoPickedFaces_InThePracticeColour_OpeningLeftOutOnlyWithApplyCut(bool applyCut)
        {
            // Sets a user for the command; the finally block sets it back to null so later tests
            // start without one.
            GlobalSet.User = new User { userName = "tester" };
            var uiApp = OpenSampleModel();
            var doc = uiApp.ActiveUIDocument.Document;
            string message = null;
            var result = new SetPractice().Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
            // Single fails if another SetPracticeForm is still open, which is why finally closes
            // this one.
            var form = System.Windows.Forms.Application.OpenForms.OfType<SetPracticeForm>().Single();
            try
            {
                // Execute came back with the form still open: it is shown modeless.
                Assert.Equal(Result.Succeeded, result);
                Assert.True(form.Visible);
                Assert.False(form.Modal);

                var practice = AddPractice(form, "天棚做法", "Ceiling");
                // The item row's five values are code, geo_property, steel-mesh flag, steel
                // diameter and steel spacing, the same PracticeItem fields that ListAnalysisTests
                // inserts in that order.
                Grid(form, "dgvItem").Rows.Add("011301", 0.0, false, 0.0, 0.0);
                Click(form, "btnSave");
                // Saving writes the practice and puts its database id into the id cell; the placed
                // shapes are named after that id.
                int id = (int)practice.Cells["id"].Value;

                // chkApplyCut is reached as a field of the form, not by name.
                form.chkApplyCut.Checked = applyCut;
                Click(form, "btnPlace");
                // While picking, the form is disabled; the idle run below ends the picks and
                // enables it again.
                Assert.False(form.Enabled);
                // The host runs the raised event when idle: two picks, then Esc on the third.
                uiApp.OnIdle();
                Assert.True(form.Enabled);

                // Each pick makes one DirectShape, and nothing else of that class is in the
                // document.
                var shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements();
                Assert.Equal(2, shapes.Count);
                foreach (var shape in shapes)
                {
                    Assert.Equal("bf_Decorate_" + id, shape.Name);
                    Assert.Equal(BuiltInCategory.OST_GenericModel, (BuiltInCategory)shape.Category.Id.IntegerValue);
                    // The colour is read from the active view's graphic overrides, not from a
                    // material.
                    var colour = doc.ActiveView.GetElementOverrides(shape.Id).SurfaceForegroundPatternColor;
                    Assert.Equal(new byte[] { 200, 30, 40 }, new[] { colour.Red, colour.Green, colour.Blue });
                }

                // The face lying on the picked face faces the host.
                var wallFace = _Geometry.GetSolids(shapes[0]).Single().Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(new XYZ(0, -1, 0)));
                // The outer loop is the 30 × 12 ft face at y 0.656. With the cut on, a second loop
                // follows for the 4 × 5 ft opening at x 10..14, z 3..8.
                var wallLoops = wallFace.GetEdgesAsCurveLoops();
                Assert.Equal(new HashSet<string> { "0,0.656,0", "30,0.656,0", "30,0.656,12", "0,0.656,12" }, Points(wallLoops[0]));
                Assert.Equal(applyCut ? 2 : 1, wallLoops.Count);
                if (applyCut) Assert.Equal(new HashSet<string> { "10,0.656,3", "14,0.656,3", "14,0.656,8", "10,0.656,8" }, Points(wallLoops[1]));
                // Area in ft²: 30 × 12 = 360, or with the cut 360 less the 4 × 5 = 20 opening,
                // giving 340.
                Assert.Equal(applyCut ? 360 - 20 : 360, wallFace.Area, 6);

                // The second shape is the floor decoration, whose upward face covers the full 30 ×
                // 20 ft at z 11.606.
                var floorFace = _Geometry.GetSolids(shapes[1]).Single().Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(new XYZ(0, 0, 1)));
                Assert.Equal(new HashSet<string> { "0,0,11.606", "30,0,11.606", "30,20,11.606", "0,20,11.606" }, Points(floorFace.GetEdgesAsCurveLoops().Single()));
                // The decoration lies outside the floor, below its underside.
                Assert.True(_Geometry.GetSolids(shapes[1]).Single().Faces.Cast<PlanarFace>().All(f => f.Origin.Z <= 11.606 + 1e-9));

                // The civil analysis counts the decorations: the ceiling practice by the decorated face's area.
                CalcFactory.LoadSpecialTypeNode();
                var template = ExcelHelp.ImportToDataTable(Path.Combine(GlobalSet.ConfigPath, "算量模板", "国标清单算量模板.xlsx"), "土建");
                // Each DirectShape among the civil instances goes through its own calculation, and
                // the results keep the shape order.
                var counted = CalcSet.GetTjCalcInstance(doc, true).OfType<DirectShape>().SelectMany(e => CalcFactory.CreateCalcInstance(e, template).Start());
                // Expected square metres are (340 or 360) × 0.09290304 and 600 × 0.09290304 =
                // 55.741824, each rounded to 6 decimals like the results.
                Assert.Equal(new[] { applyCut ? 340 : 360, 600 }.Select(a => Math.Round(a * 0.09290304, 6)), counted.Select(c => Math.Round(c.Quantity, 6)));
            }
            finally
            {
                form.Close();
                GlobalSet.User = null;
            }
        }

        /// <summary>
        /// Round-trips two practices through the database twice: first as entered, then after a
        /// rename and a removal. A new form is opened each time, so the values come back from
        /// storage rather than from the open grids.
        /// </summary>
        [Fact]
        public void SavedPracticesAndItems_ReadBack_KeepTheirIds_AndGoWithTheirPractice()
        {
            var uiApp = OpenSampleModel();
            var form = new SetPracticeForm(uiApp.ActiveUIDocument);
            form.Show();
            var floor = AddPractice(form, "地面做法", "Flooring");
            // Floor item: code 011102, geo_property 40, steel mesh on, diameter 4 and spacing 150.
            // Every value must come back with its type.
            Grid(form, "dgvItem").Rows.Add("011102", 40.0, true, 4.0, 150.0);
            AddPractice(form, "天棚做法", "Ceiling");
            Grid(form, "dgvItem").Rows.Add("011406", 2.0, false, 0.0, 0.0);
            Click(form, "btnSave");
            // The id is taken after the first save and compared again after each reload.
            int floorId = (int)floor.Cells["id"].Value;
            // Saved again after an edit, the items are rewritten, not added twice.
            Grid(form, "dgvItem").Rows[0].Cells["geo_property"].Value = 3.0;
            // The row just edited is the ceiling item, because the ceiling practice is still the
            // current row. This second save must rewrite that item rather than add it again.
            Click(form, "btnSave");
            form.Close();

            form = new SetPracticeForm(uiApp.ActiveUIDocument);
            form.Show();
            var practices = Grid(form, "dgvPractice");
            var rows = practices.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
            // Practices come back in the order they were added.
            Assert.Equal(new[] { "地面做法|Flooring", "天棚做法|Ceiling" }, rows.Select(r => r.Cells["name"].Value + "|" + r.Cells["place"].Value));
            Assert.Equal(floorId, (int)rows[0].Cells["id"].Value);
            Assert.Equal(Red, (int)rows[0].Cells["color"].Value);
            practices.CurrentCell = rows[0].Cells["name"];
            var item = Grid(form, "dgvItem").Rows[0];
            Assert.Equal(new object[] { "011102", 40.0, true, 4.0, 150.0 }, item.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            practices.CurrentCell = rows[1].Cells["name"];
            // With the new row filtered out, Single proves the second save left exactly one
            // ceiling item, with geo_property now 3.
            Assert.Equal(new object[] { "011406", 3.0, false, 0.0, 0.0 }, Grid(form, "dgvItem").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Single().Cells.Cast<DataGridViewCell>().Select(c => c.Value));

            // Renaming keeps the id that placed decorations carry; a removed practice takes its items along.
            practices.CurrentCell = rows[0].Cells["name"];
            rows[0].Cells["name"].Value = "地面做法2";
            practices.Rows.Remove(rows[1]);
            Click(form, "btnSave");
            form.Close();
            form = new SetPracticeForm(uiApp.ActiveUIDocument);
            form.Show();
            var saved = Grid(form, "dgvPractice").Rows[0];
            // Two rows: the one remaining practice plus the grid's empty new row.
            Assert.Equal(2, Grid(form, "dgvPractice").Rows.Count);
            Assert.Equal(new object[] { floorId, "地面做法2" }, new[] { saved.Cells["id"].Value, saved.Cells["name"].Value });
            form.Close();
            // Checks the database directly: no PracticeItem may point at a practice id that no
            // longer exists.
            var con = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;");
            con.Open();
            var cmd = new System.Data.SQLite.SQLiteCommand("select count(*) from PracticeItem where practice_id not in (select id from Practice)", con);
            Assert.Equal(0L, Convert.ToInt64(cmd.ExecuteScalar()));
            con.Close();
        }
    }
}
