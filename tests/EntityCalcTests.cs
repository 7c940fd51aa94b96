/*
 * Checks the entity calculations of the quantity module on small models that TestModel.Load builds
 * from JSON, with coordinates in feet. Quantities are extracted by keyword and converted to
 * metric, and a generic calculation fills a result from a template row. A pipe's length gains the
 * distance to a joined fitting, and a level name is chosen from the element's level or from its
 * elevation. Levels, component info and material definitions are static loads that run before a
 * calculation reads them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost;
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.App.Cost.Quantity.Calc.Entity;
using Xunit;

namespace PelvaRex.Tests
{
    public class EntityCalcTests
    {
        /// <summary>
        /// Two levels, 1F at elevation 0 and 2F at 12 ft. The JSON uses single quotes so it fits
        /// inside a C# string.
        /// </summary>
        private const string Levels = "'levels': [ { 'id': 1, 'name': '1F', 'elevation': 0 }, { 'id': 2, 'name': '2F', 'elevation': 12 } ]";

        /// <summary>
        /// Expected values: length is 10 ft × 0.3048, and area is 10 ft², the 10 × 1 ft footprint,
        /// × 0.09290304. Volume is 10 × 1 × 3 = 30 ft³ × 0.028316846592, and ton and kilogram
        /// multiply that volume in m³ by 7.85 and 7850.
        /// </summary>
        [Theory]
        [InlineData("length", 10 * 0.3048)]
        [InlineData("area", 10 * 0.09290304)]
        [InlineData("volumn", 30 * 0.028316846592)]
        [InlineData("ton", 30 * 0.028316846592 * 7.85)]
        [InlineData("kilogram", 30 * 0.028316846592 * 7850)]
        public void ExtractQuantity_ConvertsToMetric(string keyword, double expected)
        {
            // A 10 ft wall, 1 ft thick and 3 ft high, whose 体积 parameter reads 0: the volume
            // comes from its solid.
            Document doc = TestModel.Load(@"{ 'elements': [ { 'id': 1, 'class': 'Wall', 'category': 'OST_Walls',
  'curve': [ [0, 0, 0], [10, 0, 0] ],
  'solid': { 'loops': [ [ [0, 0, 0], [10, 0, 0], [10, 1, 0], [0, 1, 0] ] ], 'direction': [0, 0, 1], 'depth': 3 },
  'parameters': [ { 'name': '体积', 'group': 'PG_GEOMETRY', 'value': 0 } ] } ] }");

            Assert.Equal(expected, Generic_Calc.ExtractQuantity(doc.GetElement(new ElementId(1)), keyword), 9);
        }

        [Fact]
        public void GenericCalc_GivesTheRowsFiguresAndFeatures()
        {
            // A concrete column (010502) 1×1×10 ft at z 3 on 1F; its project has C30 for 矩形柱.
            Document doc = TestModel.Load(@"{ " + Levels + @",
 'types': [ { 'id': 105, 'category': 'OST_StructuralColumns', 'family': '混凝土矩形柱', 'name': '300x300mm',
   'parameters': [ { 'name': '构件分类编码', 'value': '010502' } ] } ],
 'elements': [ { 'id': 11, 'class': 'FamilyInstance', 'category': 'OST_StructuralColumns', 'type': 105, 'level': 1, 'point': [0, 0, 3],
   'solid': { 'loops': [ [ [0, 0, 3], [1, 0, 3], [1, 1, 3], [0, 1, 3] ] ], 'direction': [0, 0, 1], 'depth': 10 } } ] }");
            string docName = Path.GetFileName(doc.PathName);
            // The material definition is stored against the project id found from the document's
            // file name, the same name that LoadMaterialDef is given below.
            using (SQLiteConnection cn = new SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;"))
            {
                cn.Open();
                // The row lists both levels and both component names. 矩形柱 matches the template
                // row's name below, and the expected features carry its C30 grade.
                SQLiteCommand cmd = new SQLiteCommand("insert into MaterialDef (floor_name, components, concrete_type, concrete_grade, mortar_type, mortar_grade, proj_id) values ('2F,1F', '矩形梁,矩形柱', '商品混凝土', 'C30', '', '', @id)", cn);
                cmd.Parameters.AddWithValue("@id", SqliteHelp.GetRvtProjId(docName));
                cmd.ExecuteNonQuery();
            }
            // All three loads run before Generic_Calc is created.
            CalcSet.LoadLevels(doc);
            CalcFeatures.LoadComponentInfo();
            CalcFeatures.LoadMaterialDef(docName);
            // Template cells by column index: 0 number, 1 item code, 2 item name, 3 the code
            // matched against the type's 构件分类编码, 4 feature labels, 10 quantity keyword, 11 unit.
            var template = TestModel.Template(new[] { (0, "3"), (1, "010502001001"), (2, "矩形柱"), (3, "010502"), (4, "砼强度等级:\n部位:\n备注"), (10, "volumn"), (11, "m3") });

            List<CalcResult> results = new Generic_Calc(doc.GetElement(new ElementId(11)), template).Start();

            CalcResult result = Assert.Single(results);
            Assert.Equal("010502001001", result.ProjCode);
            Assert.Equal("矩形柱", result.ProjName);
            Assert.Equal("3", result.Num);
            Assert.Equal("m3", result.Unit);
            Assert.Equal(10 * 0.028316846592, result.Quantity, 9);
            // Each feature label is numbered, and the concrete label gets type and grade,
            // 商品混凝土C30. Lines end with ；, and the last one with 。.
            Assert.Equal("1.砼强度等级:商品混凝土C30；\n2.部位:\n3.备注。", result.Features);
            // The column's base elevation, 3 ft, in metres: 0.9144.
            Assert.Equal(3 * 0.3048, result.Elevation, 9);
            Assert.Equal("1F", result.LevelName);
            // A project without grades gets none, not the last project's.
            CalcFeatures.LoadMaterialDef(Guid.NewGuid().ToString("N") + ".rvt");
            Assert.Equal("", CalcFeatures.GetConcreteProperty(doc.GetElement(new ElementId(11))));
        }

        [Fact]
        public void PipeCalc_AddsTheDistanceToEachJoinedFitting()
        {
            // A 10 ft pipe: its start joins an elbow 0.5 ft beyond it, its end another pipe.
            Document doc = TestModel.Load(@"{ 'types': [ { 'id': 107, 'category': 'OST_PipeCurves', 'family': '管道类型', 'name': 'PVC-U 给水管',
   'parameters': [ { 'name': '构件分类编码', 'value': '031001' } ] } ],
 'elements': [
  { 'id': 11, 'class': 'Pipe', 'category': 'OST_PipeCurves', 'type': 107, 'curve': [ [0, 0, 3], [10, 0, 3] ],
    'connectors': [ { 'origin': [0, 0, 3], 'to': 12 }, { 'origin': [10, 0, 3], 'to': 13 } ] },
  { 'id': 12, 'class': 'FamilyInstance', 'category': 'OST_PipeFitting', 'point': [-0.5, 0, 3] },
  { 'id': 13, 'class': 'Pipe', 'category': 'OST_PipeCurves', 'type': 107, 'curve': [ [10, 0, 3], [10, 8, 3] ] } ] }");
            // Only the number, code, keyword and unit columns are set.
            var template = TestModel.Template(new[] { (0, "1"), (3, "031001"), (10, "number"), (11, "m") });

            CalcResult result = Assert.Single(new Pipe_Calc(doc.GetElement(new ElementId(11)), template).Start());

            // 10 ft of pipe plus 0.5 ft to the elbow at x −0.5; the end joined to pipe 13 adds
            // nothing. 10.5 × 0.3048 = 3.2004 m.
            Assert.Equal(10.5 * 0.3048, result.Quantity, 9);
        }

        /// <summary>
        /// The element's own level 2 wins over any elevation. With level −1 the elevation decides:
        /// 12 reaches 2F exactly, 11.9 stays on 1F, and −3, below every level, falls to 1F. Without
        /// levels the name is empty.
        /// </summary>
        [Theory]
        [InlineData(true, 2, double.MinValue, "2F")]
        [InlineData(true, -1, 12, "2F")]
        [InlineData(true, -1, 11.9, "1F")]
        [InlineData(true, -1, -3, "1F")]
        [InlineData(false, -1, 5, "")]
        public void GetLevelName_ChoosesTheLevel(bool withLevels, int level, double elevation, string expected)
        {
            Document doc = TestModel.Load(@"{ " + (withLevels ? Levels + "," : "") + @"
 'elements': [ { 'id': 10, 'class': 'Wall', 'category': 'OST_Walls', 'level': " + level + " } ] }");
            CalcSet.LoadLevels(doc);

            Assert.Equal(expected, CalcSet.GetLevelName(doc.GetElement(new ElementId(10)), elevation));
        }
    }
}
