using System;
using System.Data;
using System.IO;
using Autodesk.Revit.DB;

namespace PelvaRex.Tests
{
    /// <summary>
    /// Small models (JSON, single quotes allowed) loaded with the host stand-in, and 18-column
    /// quantity templates as ExcelHelp reads them (column 0 is 序号).
    /// </summary>
    static class TestModel
    {
        public static Document Load(string json)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path);
            File.Delete(path);
            return doc;
        }

        public static DataTable Template(params (int Column, string Text)[][] rows)
        {
            DataTable dt = new DataTable("安装");
            dt.Columns.Add("序号");
            for (int i = 1; i < 18; i++)
            {
                dt.Columns.Add("c" + i);
            }
            foreach (var cells in rows)
            {
                DataRow dr = dt.NewRow();
                foreach (var cell in cells)
                {
                    dr[cell.Column] = cell.Text;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }
    }
}
