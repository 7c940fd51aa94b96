/*
 * Checks the quantity calculators for rooms and decoration elements. Each test writes a JSON model
 * whose room 做法 names, and whose DirectShape names, refer to practices stored in sy_bim.db, then
 * opens it through the stubbed host. It loads the 土建 sheet of 国标清单算量模板.xlsx and compares the
 * calculator's results as "project code=quantity" strings. Quantities are in metres, from model
 * feet (1 ft² = 0.09290304 m²). Template edits check that each calculator keeps its own template
 * and gives one error row when a code has no row or two.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelvaRex.App.Cost.Quantity.Calc;
using Deco = PelvaRex.App.Cost.Quantity.Calc.DecorationEntity;
using Virtual = PelvaRex.App.Cost.Quantity.Calc.Virtual;
using Xunit;

namespace PelvaRex.Tests
{
    public class DecorationCalcTests
    {
        // Room 30 x 20 ft, height 12: area 600 ft², perimeter 100 ft, wall area 1200 ft². A ceiling
        // decoration of the same size with a 2 x 2 hole (596 ft²), a wall decoration 30 x 12 with a
        // window hole (outer loop 84 ft), a floor decoration, and a pipe, a cable tray and a wall.
        private const string ModelJson = @"{ 'levels': [ { 'id': 1, 'name': '1F', 'elevation': 0 } ],
  'elements': [
    { 'id': 3001, 'class': 'DirectShape', 'category': 'OST_GenericModel', 'name': 'bf_Decorate_CEIL', 'solid': { 'loops': [
      [[0,0,11.9],[30,0,11.9],[30,20,11.9],[0,20,11.9]], [[14,9,11.9],[16,9,11.9],[16,11,11.9],[14,11,11.9]] ], 'direction': [0,0,-1], 'depth': 0.05 } },
    { 'id': 3002, 'class': 'DirectShape', 'category': 'OST_GenericModel', 'name': 'bf_Decorate_WAIN', 'solid': { 'loops': [
      [[0,0,0],[30,0,0],[30,0,12],[0,0,12]], [[10,0,3],[14,0,3],[14,0,8],[10,0,8]] ], 'direction': [0,1,0], 'depth': 0.05 } },
    { 'id': 3003, 'class': 'DirectShape', 'category': 'OST_GenericModel', 'name': 'bf_Decorate_FLOOR', 'solid': { 'loops': [
      [[0,0,0],[30,0,0],[30,20,0],[0,20,0]] ], 'direction': [0,0,1], 'depth': 0.05 } },
    { 'id': 3004, 'class': 'Pipe', 'category': 'OST_PipeCurves', 'level': 1, 'curve': [[0,5,3],[10,5,3]] },
    { 'id': 3005, 'class': 'CableTray', 'category': 'OST_CableTray', 'level': 1, 'curve': [[0,10,10],[20,10,10]] },
    { 'id': 3006, 'class': 'Wall', 'category': 'OST_Walls', 'level': 1, 'curve': [[0,0,0],[30,0,0]] } ],
  'rooms': [ { 'id': 2001, 'name': '办公室', 'level': 1, 'boundary': [[0,0],[30,0],[30,20],[0,20]], 'height': 12,
    'parameters': [ { 'name': '做法', 'value': '地面做法;墙面做法;天棚做法;踢脚做法;屋面做法' } ] } ] }";

        /// <summary>
        /// Writes the model under a new file name, stores its practices for that project and opens it.
        /// </summary>
        private static Document OpenModel()
        {
            // The practices below are stored under the project id that GetRvtProjId gives for this
            // file name, and a new name is made on each call.
            string path = Path.Combine(Path.GetTempPath(), "deco_" + Guid.NewGuid().ToString("N") + ".rvt");
            int projId = SqliteHelp.GetRvtProjId(Path.GetFileName(path));
            // Items: "code geo_property has_steel_mesh steel_diameter steel_space".
            AddPractice(projId, "地面做法", "Flooring", "011101 32 0 0 0", "011102 40 1 6 200", "011102 40 0 6 200", "010904 300 0 0 0");
            AddPractice(projId, "墙面做法", "Metope", "011201 20 0 0 0", "011406 3 0 0 0", "011407 5 0 0 0", "010903 300 0 0 0");
            AddPractice(projId, "天棚做法", "Ceiling", "011301 0 0 0 0", "011406 2 0 0 0");
            AddPractice(projId, "踢脚做法", "SkirtingLine", "011105 150 0 0 0");
            AddPractice(projId, "屋面做法", "Roof", "011001 100 0 0 0", "011101 20 0 0 0", "010902 250 0 0 0");
            // Single quotes become JSON double quotes, and each DirectShape name's placeholder is
            // replaced by the id of a practice added here. For example, bf_Decorate_CEIL becomes
            // bf_Decorate_ followed by the 吊顶 practice id.
            string json = ModelJson.Replace('\'', '"')
                .Replace("CEIL", AddPractice(projId, "吊顶", "Ceiling", "011301 0 0 0 0", "011407 4 0 0 0").ToString())
                .Replace("WAIN", AddPractice(projId, "墙裙", "Wainscot", "011204 1200 0 0 0").ToString())
                .Replace("FLOOR", AddPractice(projId, "楼面", "Flooring", "011101 30 0 0 0").ToString());
            File.WriteAllText(path, json);
            Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
            // The file is removed once the document is open. doc.PathName still names it, and the
            // error test expects its file name as DocName.
            File.Delete(path);
            return doc;
        }

        /// <summary>
        /// Inserts the Practice row and its items on one connection, so last_insert_rowid gives
        /// this insert's id, which items reference and which is returned.
        /// </summary>
        private static int AddPractice(int projId, string name, string place, params string[] items)
        {
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;"))
            {
                con.Open();
                var cmd = new SQLiteCommand("insert into Practice (proj_id, name, place, color) values (@projId, @name, @place, 0); select last_insert_rowid();", con);
                cmd.Parameters.AddWithValue("@projId", projId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@place", place);
                int id = Convert.ToInt32(cmd.ExecuteScalar());
                foreach (var item in items)
                {
                    var v = item.Split(' ');
                    cmd = new SQLiteCommand("insert into PracticeItem (practice_id, code, geo_property, has_steel_mesh, steel_diameter, steel_space) values (@id, @code, @geo, @mesh, @dia, @space)", con);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@code", v[0]);
                    cmd.Parameters.AddWithValue("@geo", double.Parse(v[1]));
                    cmd.Parameters.AddWithValue("@mesh", int.Parse(v[2]));
                    cmd.Parameters.AddWithValue("@dia", double.Parse(v[3]));
                    cmd.Parameters.AddWithValue("@space", double.Parse(v[4]));
                    cmd.ExecuteNonQuery();
                }
                return id;
            }
        }

        private static DataTable Template() =>
            ExcelHelp.ImportToDataTable(Path.Combine(GlobalSet.ConfigPath, "算量模板", "国标清单算量模板.xlsx"), "土建");

        private static List<CalcResult> Run(Document doc, int id, DataTable dt)
        {
            CalcFactory.LoadSpecialTypeNode();
            return CalcFactory.CreateCalcInstance(doc.GetElement(new ElementId(id)), dt).Start();
        }

        /// <summary>
        /// Rounds each quantity to six places in invariant culture, so a dot is the decimal mark.
        /// For example, 596 ft² is 55.37021184 m², shown as 55.370212.
        /// </summary>
        private static string Rows(List<CalcResult> crs) =>
            string.Join(" ", crs.Select(c => c.ProjCode + "=" + Math.Round(c.Quantity, 6).ToString(CultureInfo.InvariantCulture)));

        [Fact]
        public void Room_GivesEachPracticeItemsRowsWithTheirIncreaseItems()
        {
            // The room has 600 ft² = 55.741824 m² of floor and 100 ft × 12 ft = 1200 ft² =
            // 111.483648 m² of wall. Rows come practice by practice, in the order of its 做法 list:
            // floor, wall, ceiling, skirting, roof.
            var crs = Run(OpenModel(), 2001, Template());

            // 地面: mortar 32 mm → 2 × 5 mm above 20; fine stone with mesh Φ6@200 (0.222 kg/m) gives
            // the mesh weight, without mesh or mortar row otherwise; waterproof area + perimeter × upturn:
            // (600 + 100 × 300 / 304.8) ft² × 0.09290304 = 55.741824 + 9.144 = 64.885824 m².
            Assert.Equal("011101001001=55.741824 011101001002=111.4836 011101003001=55.741824 010515003001=0.1485 "
                + "011101003001=55.741824 010904001001=64.885824 "
                // 墙面: wall area = perimeter × height; mortar 20 mm → 1 × 5 mm above 15; putty 3
                // coats → 1 extra; latex 5 coats → 2 extra; waterproof as the floor's, 64.885824.
                + "011201001001=111.483648 011201001002=111.4836 011406003001=111.483648 011406003002=111.483648 "
                + "011407001001=111.483648 011407001002=222.967296 010903001001=64.885824 "
                // 天棚: a code in no list gets no increase row; putty 2 coats (not above the base) → 0.
                + "011301001001=55.741824 011406003001=55.741824 011406003002=0 "
                // 踢脚: perimeter × height, 100 × 0.3048 m × 0.150 m = 4.572; 屋面: volume = area ×
                // thickness, mortar 20 mm → 0, waterproof 55.741824 + 100 × 250 / 304.8 × 0.09290304
                // = 55.741824 + 7.62 = 63.361824.
                + "011105001001=4.572 011001001001=5.574182 011101001001=55.741824 011101001002=0 010902001001=63.361824",
                Rows(crs));
            // No row carries an error, every row takes the room's level 1F, and the first row's
            // features show its item's geo_property 32 as 厚度.
            Assert.All(crs, c => Assert.Null(c.MapResult.ErrorInfo));
            Assert.All(crs, c => Assert.Equal("1F", c.LevelName));
            Assert.Equal("1.厚度:32。", crs[0].Features);
        }

        [Fact]
        public void DecorationElement_GivesItsPracticeRowsFromItsLargestFace()
        {
            // A decoration element finds its practice through the id that OpenModel wrote into its
            // DirectShape name.
            var doc = OpenModel();
            var dt = Template();

            // Ceiling: area of the face less its hole (596 ft²), latex 4 coats → 1 extra.
            var crs = Run(doc, 3001, dt);
            // 596 ft² × 0.09290304 = 55.370212 m² for each row. The one extra latex coat counts
            // once, so its increase row equals the area.
            Assert.Equal("011301001001=55.370212 011407001001=55.370212 011407001002=55.370212", Rows(crs));
            Assert.All(crs, c => Assert.Equal(doc.GetElement(new ElementId(3001)).Name, c.Name));
            // Wainscot: outer loop length (84 ft, the window hole left out) × 1200 mm:
            // 84 × 0.3048 m × 1.2 m = 30.72384 m².
            Assert.Equal("011204003001=30.72384", Rows(Run(doc, 3002, dt)));
            // Flooring has no calculator among the decoration calculators.
            Assert.Empty(Run(doc, 3003, dt));
        }

        [Fact]
        public void CalcFactory_PicksTheCalculatorOfEachElement()
        {
            var doc = OpenModel();
            var dt = Template();
            CalcFactory.LoadSpecialTypeNode();
            // pick names the calculator class the factory chooses: Virtual_Calc for the room and
            // DecorationEntity_Calc for the bf_Decorate DirectShape. The pipe and the cable tray
            // get their own classes, and the wall gets Generic_Calc.
            Func<int, string> pick = id => CalcFactory.CreateCalcInstance(doc.GetElement(new ElementId(id)), dt).GetType().Name;

            Assert.Equal("Virtual_Calc", pick(2001));
            Assert.Equal("DecorationEntity_Calc", pick(3001));
            Assert.Equal("Pipe_Calc", pick(3004));
            Assert.Equal("CableTray_Calc", pick(3005));
            Assert.Equal("Generic_Calc", pick(3006));
        }

        [Fact]
        public void Calculators_LookUpTheirOwnTemplate()
        {
            // Calculators built later on a template without 011301 leave the first ones' lookups alone.
            var doc = OpenModel();
            DataTable other = Template();
            // other lacks the 011301 row that both ceiling calculators need for their project
            // code.
            other.Rows.Remove(other.Rows.Cast<DataRow>().Single(r => r[3].ToString() == "011301"));
            var deco = new Deco.CeilingCalc(Template());
            var room = new Virtual.CeilingCalc(Template());
            new Deco.CeilingCalc(other);
            new Virtual.CeilingCalc(other);

            var crs = deco.Calc(new Deco.CalcParams { Element = doc.GetElement(new ElementId(3001)), Code = "011301" })
                .Concat(room.Calc(new Virtual.CalcParams { Room = (Room)doc.GetElement(new ElementId(2001)), Code = "011301" }));

            // Both still give 011301001001 from the full template, which a lookup in other could
            // not find.
            Assert.Equal(new[] { "011301001001", "011301001001" }, crs.Select(c => c.ProjCode));
        }

        [Fact]
        public void CalcConfigs_PassOverCommentsInTheFile()
        {
            string configPath = GlobalSet.ConfigPath;
            // ConfigPath is static, so it points at a fresh temp folder here and is restored in
            // finally, leaving the real config for other tests.
            GlobalSet.ConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GlobalSet.ConfigPath);
            // The Ceiling node holds an XML comment ahead of its one item, and each reader returns
            // only the item.
            File.WriteAllText(Path.Combine(GlobalSet.ConfigPath, "DecorationCalc.xml"),
                "<DecorationCalc><Ceiling><!-- 面积 --><item type='面积' method='CalcArea' code='011301' /></Ceiling></DecorationCalc>");
            try
            {
                Assert.Equal("CalcArea", Assert.Single(Virtual.CalcConfig.ReadCalcConfigs("Ceiling")).Method);
                Assert.Equal("CalcArea", Assert.Single(Deco.CalcConfig.ReadCalcConfigs("Ceiling")).Method);
            }
            finally
            {
                Directory.Delete(GlobalSet.ConfigPath, true);
                GlobalSet.ConfigPath = configPath;
            }
        }

        [Theory]
        [InlineData(0, "算量模板无对应编码")]
        [InlineData(2, "编码不能唯一映射")]
        public void Template_WithNoRowOrTwoRowsForACode_GivesTheErrorRecord(int rows, string message)
        {
            var doc = OpenModel();
            var dt = Template();
            DataRow row = dt.Rows.Cast<DataRow>().Single(r => r[3].ToString() == "011301");
            // With 0 the 011301 row is removed; otherwise ImportRow appends a copy, so the code
            // has two rows.
            if (rows == 0)
            {
                dt.Rows.Remove(row);
            }
            else
            {
                dt.ImportRow(row);
            }

            // The room (ceiling practice) and the ceiling decoration both map 011301.
            foreach (var crs in new[] { Run(doc, 2001, dt), Run(doc, 3001, dt) })
            {
                // Each run yields exactly one error row, for 011301, carrying the document's file
                // name and a quantity of 0.
                var errors = crs.Where(c => c.MapResult.ErrorInfo != null).ToList();
                Assert.Single(errors);
                Assert.Equal("011301", errors[0].MapResult.ErrorInfo.Code);
                Assert.Equal(message, errors[0].MapResult.ErrorInfo.ErrMsg);
                Assert.Equal(Path.GetFileName(doc.PathName), errors[0].MapResult.ErrorInfo.DocName);
                Assert.Equal(0, errors[0].Quantity);
            }
        }
    }
}
