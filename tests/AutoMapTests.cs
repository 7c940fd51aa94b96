/*
 * Checks how AutoMap, built on a template DataTable, turns one element of a small JSON model into
 * a single MapResult. It picks the rows whose code cell (column 3) lists the type's 构件分类编码 and
 * takes a lone row as the match. Several rows are narrowed by the name keyword in column 13, then
 * by type-parameter rules in column 14, then by instance-parameter rules in column 15. A missing
 * code, a code with no row and a code still matching two rows each give an ErrorInfo instead.
 */
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using Xunit;

namespace PelvaRex.Tests
{
    public class AutoMapTests
    {
        // Wall 1: type 砌体墙 200mm coded 010401 with type parameters, instance 安装部位 室外;
        // wall 2: a type without 构件分类编码.
        private const string Model = @"{
 'types': [
  { 'id': 201, 'category': 'OST_Walls', 'family': '基本墙', 'name': '砌体墙 200mm', 'parameters': [
    { 'name': '构件分类编码', 'value': '010401' }, { 'name': '结构', 'group': 'PG_STRUCTURAL', 'value': '否' },
    { 'name': '厚度', 'value': '250mm' }, { 'name': '材质', 'value': 'C30混凝土' }, { 'name': '做法', 'value': 'Default' } ] },
  { 'id': 202, 'category': 'OST_Walls', 'family': '基本墙', 'name': '未编码墙' } ],
 'elements': [
  { 'id': 1, 'class': 'Wall', 'category': 'OST_Walls', 'type': 201, 'parameters': [ { 'name': '安装部位', 'value': '室外' } ] },
  { 'id': 2, 'class': 'Wall', 'category': 'OST_Walls', 'type': 202 } ] }";

        private static List<MapResult> Run(int id, DataTable template)
        {
            Document doc = TestModel.Load(Model);
            return new AutoMap(template).Run(doc.GetElement(new ElementId(id)));
        }

        [Fact]
        public void ElementWithoutCode_GetsOneError()
        {
            // Type 202 has no 构件分类编码, so even a template holding 010401 gives only an error, which
            // names type 202 and shows the wall category as 墙.
            List<MapResult> results = Run(2, TestModel.Template(new[] { (0, "1"), (3, "010401") }));

            MapResult result = Assert.Single(results);
            Assert.Equal("无编码", result.ErrorInfo.ErrMsg);
            Assert.Equal(202, result.ErrorInfo.TypeId);
            Assert.Equal("墙", result.ErrorInfo.CategoryName);
        }

        [Fact]
        public void CodeWithoutRow_GetsError()
        {
            // The only row carries 010402, so the type's code 010401 finds no row, and the error
            // reports the code it looked for.
            MapResult result = Assert.Single(Run(1, TestModel.Template(new[] { (0, "1"), (3, "010402") })));

            Assert.Equal("算量模板无对应编码", result.ErrorInfo.ErrMsg);
            Assert.Equal("010401", result.ErrorInfo.Code);
        }

        [Fact]
        public void OneRow_IsTheMatch()
        {
            // Row 2's code cell holds two codes on separate lines with stray spaces, yet 010401
            // still matches. As the single matching row it is taken with no rule checked.
            DataTable template = TestModel.Template(new[] { (0, "1"), (3, "010402") }, new[] { (0, "2"), (3, "010501\n 010401 ") });

            MapResult result = Assert.Single(Run(1, template));

            Assert.Null(result.ErrorInfo);
            Assert.Equal("2", result.Num);
            Assert.Equal("010401", result.Code);
            Assert.Equal("砌体墙 200mm", result.Name);
            Assert.Equal("安装", result.MapTableName);
        }

        [Fact]
        public void SeveralRows_NameDecidesBeforeTypeRules()
        {
            // Row 1's type rule 结构:否 holds, but its keyword 混凝土 is not in the type name 砌体墙 200mm,
            // while row 2's 砌体 is. The name therefore decides before any type rule.
            DataTable template = TestModel.Template(
                new[] { (0, "1"), (3, "010401"), (13, "混凝土"), (14, "结构:否") },
                new[] { (0, "2"), (3, "010401"), (13, "砌体") });

            MapResult result = Assert.Single(Run(1, template));

            Assert.Equal("2", result.Num);
            Assert.Equal("010401", result.Code);
        }

        [Fact]
        public void SeveralRows_TypeRulesDecide()
        {
            // The type's 结构 is 否, so only row 2's rule holds.
            DataTable template = TestModel.Template(
                new[] { (0, "1"), (3, "010401"), (14, "结构:是") },
                new[] { (0, "2"), (3, "010401"), (14, "结构:否") });

            Assert.Equal("2", Assert.Single(Run(1, template)).Num);
        }

        [Fact]
        public void SeveralRows_InstanceRulesDecideWhenNoTypeRuleHolds()
        {
            // No row has a type rule, and 安装部位 is 室外 on element 1 itself, so row 2 matches.
            DataTable template = TestModel.Template(
                new[] { (0, "1"), (3, "010401"), (15, "安装部位:室内") },
                new[] { (0, "2"), (3, "010401"), (15, "安装部位:室外") });

            Assert.Equal("2", Assert.Single(Run(1, template)).Num);
        }

        [Fact]
        public void TwoRowsMatchingTypeRules_AreAmbiguous()
        {
            // Row 1's instance rule would decide alone, but two type matches end the search.
            DataTable template = TestModel.Template(
                new[] { (0, "1"), (3, "010401"), (14, "结构:否"), (15, "安装部位:室外") },
                new[] { (0, "2"), (3, "010401"), (14, "材质:[混凝土]") });

            // Row 2's 材质:[混凝土] holds because the type's 材质 C30混凝土 contains 混凝土.
            Assert.Equal("编码不能唯一映射", Assert.Single(Run(1, template)).ErrorInfo.ErrMsg);
        }

        [Theory]
        [InlineData("厚度:$>=250&$<400", true)]
        [InlineData("厚度:$>=200&$<250", false)]
        [InlineData("材质:[混凝土]", true)]
        [InlineData("材质:C30混凝土", true)]
        [InlineData("材质:C30", false)]
        [InlineData("做法:Default\n结构:是", true)]
        public void TypeRule_DecidesTheRow(string rule, bool matches)
        {
            // The type has 厚度 250mm, 材质 C30混凝土 and 做法 Default. $>=250&$<400 holds, but $<250 fails
            // at 250. [混凝土] holds as a substring, while a bare value must equal the whole text, so
            // C30 fails. Of two lines, one holding is enough. Row 2's 结构:是 never holds, so a
            // failing rule leaves Num null.
            DataTable template = TestModel.Template(
                new[] { (0, "1"), (3, "010401"), (14, rule) },
                new[] { (0, "2"), (3, "010401"), (14, "结构:是") });

            MapResult result = Assert.Single(Run(1, template));

            Assert.Equal(matches ? "1" : null, result.Num);
        }
    }
}
