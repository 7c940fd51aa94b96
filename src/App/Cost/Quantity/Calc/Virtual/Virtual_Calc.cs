/*
 * Computes room finish quantities. The room's practice parameter is split into practice names,
 * each name's items are read from the project's SQLite database, and each item goes to the
 * calculator class in this namespace that is named after its place. Room area fills the ground and
 * ceiling areas, room perimeter fills the perimeter, and perimeter times unbounded height fills
 * the wall area. DecorationEntity_Calc also uses GetPracticeItems, but it queries by practice id
 * instead of name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    /// <summary>
    /// 房间装修算量：房间"做法"参数中的每个做法（分号分隔），其每个子目交给做法部位对应的计算类
    /// </summary>
    class Virtual_Calc : ICalc
    {
        // 房间
        private Room Room { get; set; }
        // 算量模板
        private DataTable DtTemplate { get; set; }

        public Virtual_Calc(Room room, DataTable dtTemplate)
        {
            Room = room;
            DtTemplate = dtTemplate;
        }

        public List<CalcResult> Start()
        {
            List<CalcResult> crs = new List<CalcResult>();
            // Empty pieces are dropped and each name is trimmed below, so "A; B;" yields the two
            // names "A" and "B".
            var names = _Parameter.GetStringParameter(Room, "做法").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in names)
            {
                foreach (DataRow dr in GetPracticeItems(Room.Document, "name", name.Trim()).Rows)
                {
                    // 部位对应的计算类，如Flooring -> FlooringCalc；没有计算类的部位不计算
                    var type = Type.GetType(GetType().Namespace + "." + dr["place"] + "Calc");
                    if (type == null || !type.IsSubclassOf(typeof(BaseCalc)))
                    {
                        continue;
                    }

                    CalcParams param = new CalcParams();
                    param.Room = Room;
                    param.Code = dr["code"].ToString();
                    param.RoomGroundArea = Room.Area;
                    param.RoomCeilingArea = Room.Area;
                    param.RoomPerimeter = Room.Perimeter;
                    // Wall area is perimeter times height in Revit internal units, so 40 ft by 10
                    // ft gives 400 sq ft, and nothing is deducted for openings.
                    param.RoomMetopeArea = Room.Perimeter * Room.UnboundedHeight;
                    param.GeoProperty = Convert.ToDouble(dr["geo_property"]);
                    param.isHasSteelMesh = Convert.ToInt32(dr["has_steel_mesh"]) != 0;
                    param.SteelDiameter = Convert.ToDouble(dr["steel_diameter"]);
                    param.SteelSpace = Convert.ToDouble(dr["steel_space"]);

                    var calc = Activator.CreateInstance(type, DtTemplate) as BaseCalc;
                    crs.AddRange(calc.Calc(param));
                }
            }

            return crs;
        }

        /// <summary>
        /// 读取本项目中做法（按名称或id）的部位及子目，空值按0
        /// </summary>
        /// <param name="doc">文档，其文件名确定项目id</param>
        /// <param name="column">Practice的查询列：name 或 id</param>
        /// <param name="value">查询值</param>
        internal static DataTable GetPracticeItems(Document doc, string column, object value)
        {
            // Only the model's file name, not its folder, selects the project id.
            var projId = SqliteHelp.GetRvtProjId(Path.GetFileName(doc.PathName));
            var dbPath = Path.Combine(GlobalSet.ModulePath, "sy_bim.db");
            // A new connection is opened on each call and closed in finally, also when the query
            // throws.
            var con = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            con.Open();
            try
            {
                var sql = "select p.place, i.code, ifnull(i.geo_property, 0) as geo_property, ifnull(i.has_steel_mesh, 0) as has_steel_mesh, "
                    + "ifnull(i.steel_diameter, 0) as steel_diameter, ifnull(i.steel_space, 0) as steel_space from Practice p "
                    + "join PracticeItem i on i.practice_id = p.id where p.proj_id = @projId and p." + column + " = @value order by p.id, i.id";
                // Only the column name is spliced into the SQL text; the project id and the value
                // are bound parameters. Rows are ordered by practice id and then by item id.
                var cmd = new SQLiteCommand(sql, con);
                cmd.Parameters.AddWithValue("@projId", projId);
                cmd.Parameters.AddWithValue("@value", value);
                var dt = new DataTable();
                // Load reads every row into the table before finally closes the connection.
                dt.Load(cmd.ExecuteReader());
                return dt;
            }
            finally
            {
                con.Close();
            }
        }
    }
}
