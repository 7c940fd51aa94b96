/*
 * Revit external event handler that creates decoration elements for a practice when the event is
 * raised. Execute uses the form and practice assigned beforehand, turns the practice's color
 * number into a Revit color, then repeatedly asks BaseDecorate for a new instance and creates its
 * element, passing the form's cut checkbox. GetPlace reads a practice's place from a local SQLite
 * database, matched by practice id and the document's project id.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using PelvaRex.App.Cost.Pretreatment.DecorationPlace.Lib;
using Color = Autodesk.Revit.DB.Color;

namespace PelvaRex.App.Cost.Pretreatment.DecorationPlace
{
    internal class External_PlaceDecoration : IExternalEventHandler
    {
        public SetPracticeForm InvokeForm { get; set; }

        public PracticeInfo PracticeInfo { get; set; }

        /// <summary>
        /// 每次工作。
        /// </summary>
        /// <param name="app"></param>
        public void Execute(UIApplication app)
        {
            try
            {
                // Both properties must be set before the event is raised; otherwise nothing is
                // created, though the finally block still runs.
                if (InvokeForm == null || PracticeInfo == null) return;
                //颜色值
                var rgb = Common.GetColor(PracticeInfo.ColorNumber);
                var color = new Color(rgb.R, rgb.G, rgb.B);

                // The loop ends only when CreateInstance returns null, and each pass creates one
                // decoration.
                while (true)
                {

                    var deco = BaseDecorate.CreateInstance(app.ActiveUIDocument, PracticeInfo.Id, color);
                    if (deco == null) break;
                    deco.CreateElement(InvokeForm.chkApplyCut.Checked);
                }
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
            }
            finally
            {
                // Runs after success, early return or an exception, so SetFormStatus(true) is
                // always reached when a form is set.
                if (InvokeForm != null) InvokeForm.SetFormStatus(true);
            }
        }

        private string GetPlace(string docName, int practiceId)
        {
            var projId = SqliteHelp.GetRvtProjId(docName);
            var dbPath = Path.Combine(GlobalSet.ModulePath, "sy_bim.db");
            var con = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            con.Open();
            try
            {
                var sql = "select place from Practice where id = @id and proj_id = @projId";
                var cmd = new SQLiteCommand(sql, con);
                cmd.Parameters.AddWithValue("@id", practiceId);
                cmd.Parameters.AddWithValue("@projId", projId);
                var val = cmd.ExecuteScalar();
                // A null result means no row matched both the id and the project.
                return val != null ? val.ToString() : null;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closes the connection even when the query throws.
                con.Close();
            }
        }

        public string GetName()
        {
            return "External_PlaceDecoration";
        }
    }
}
