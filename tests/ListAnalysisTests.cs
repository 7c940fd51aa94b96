/*
 * Runs the quantity analysis the way a user would. The ListAnalysis command opens its form on the
 * sample model, and an idle handler picks the installation or civil discipline, starts the run and
 * pumps messages until the run ends. Stage messages that reach the form are recorded through a
 * wrapping window target. Tests check their order, the form's final state and the exported
 * workbooks. Some tests change config.xml or the practices in sy_bim.db for one run and put them
 * back afterwards, so the shared files end as they began.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NPOI.SS.UserModel;
using PelvaRex.App.Cost.Quantity;
using PelvaRex.EndPoint;
using Xunit;

namespace PelvaRex.Tests
{
    /// <summary>
    /// 工程量分析：经 ListAnalysis 命令和窗体在示例模型上运行安装、土建任务
    /// </summary>
    public class ListAnalysisTests
    {
        /// <summary>
        /// The only window message numbers Recorder keeps; every other message passes through
        /// unrecorded.
        /// </summary>
        private static readonly int[] Stages = { 0x500, 0x600, 0x601, 0x602, 0x603, 0x610 };

        /// <summary>
        /// Full path of the sample model, four folders above the module folder. Its file name,
        /// model.json, also identifies the project in sy_bim.db and prefixes the exports.
        /// </summary>
        private static string ModelPath => Path.GetFullPath(Path.Combine(GlobalSet.ModulePath, "..", "..", "..", "..", "example", "model.json"));

        /// <summary>
        /// Exports land in the module's Export folder, prefixed with the model's file name and an
        /// underscore.
        /// </summary>
        private static string ExportPath(string name) => Path.Combine(GlobalSet.ModulePath, "Export", "model.json_" + name);

        /// <summary>
        /// 记下窗体收到的阶段消息，再交给窗体原来的 WindowTarget
        /// </summary>
        private class Recorder : IWindowTarget
        {
            private readonly IWindowTarget target;
            private readonly Action<int> record;

            public Recorder(IWindowTarget target, Action<int> record)
            {
                this.target = target;
                this.record = record;
            }

            /// <summary>
            /// Handle changes go straight to the wrapped target.
            /// </summary>
            public void OnHandleChange(IntPtr newHandle) => target.OnHandleChange(newHandle);

            public void OnMessage(ref Message m)
            {
                if (Stages.Contains(m.Msg))
                {
                    // Recorded before the form's own target sees the message, so a progress
                    // callback runs ahead of the form's handling of that message.
                    record(m.Msg);
                }
                target.OnMessage(ref m);
            }
        }

        /// <summary>
        /// 经命令打开窗体，选专业点开始，处理消息直到 done，再 check 后关闭；返回收到的阶段消息
        /// </summary>
        private static List<int> Analyse(bool az, Action<ListAnalysisForm> check, Func<List<int>, bool> done = null, Action<ListAnalysisForm> onProgress = null)
        {
            // By default the run is over at 0x603 or 0x610, the last messages of the successful
            // and the stopped sequences the tests expect.
            done = done ?? (msgs => msgs.Contains(0x603) || msgs.Contains(0x610));
            // The command runs with an empty User.
            GlobalSet.User = new User();
            Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(ModelPath);
            var data = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            var received = new List<int>();
            ExceptionDispatchInfo error = null;
            EventHandler idle = null;
            // The Idle handler does all the work once the form is open. It removes itself first,
            // so later idle events do nothing.
            idle = (s, e) =>
            {
                ListAnalysisForm form = System.Windows.Forms.Application.OpenForms.OfType<ListAnalysisForm>().FirstOrDefault();
                if (form == null)
                {
                    return;
                }
                System.Windows.Forms.Application.Idle -= idle;
                try
                {
                    // Replacing WindowTarget makes every message to the form pass through
                    // Recorder; a 0x500 message also calls onProgress with the form.
                    form.WindowTarget = new Recorder(form.WindowTarget, msg =>
                    {
                        received.Add(msg);
                        if (msg == 0x500)
                        {
                            onProgress?.Invoke(form);
                        }
                    });
                    (az ? form.rdoAz : form.rdoTj).Checked = true;
                    form.btnStart.PerformClick();
                    var watch = Stopwatch.StartNew();
                    // DoEvents keeps the form's messages flowing while this handler holds the
                    // thread, and the 5 ms sleep keeps the loop from spinning. After 60 s the
                    // assert fails, listing the messages received so far in hex.
                    while (!done(received))
                    {
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "run did not finish within 60 s; messages: " + string.Join(",", received.Select(m => m.ToString("x"))));
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(5);
                    }
                    check(form);
                }
                catch (Exception ex)
                {
                    // The exception is kept and rethrown with its original stack after Execute
                    // returns, rather than escaping from inside an Idle event.
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    // The form closes whether or not the checks passed.
                    form.Close();
                }
            };
            // Attached before Execute and removed after it, so the handler acts only on idle
            // events raised during the command.
            System.Windows.Forms.Application.Idle += idle;
            string message = null;
            Result result;
            try
            {
                result = new ListAnalysis().Execute(data, ref message, new ElementSet());
            }
            finally
            {
                System.Windows.Forms.Application.Idle -= idle;
            }
            // A failure from inside the handler is raised here, before the result is checked.
            error?.Throw();
            Assert.Equal(Result.Succeeded, result);
            return received;
        }

        /// <summary>
        /// 收到 0x610 后再等半秒，看该次运行是否还有阶段消息
        /// </summary>
        private static Func<List<int>, bool> StoppedAndSettled()
        {
            // The stopwatch starts on the first call that sees 0x610; later Start calls leave it
            // running.
            var after = new Stopwatch();
            return received =>
            {
                if (received.Contains(0x610))
                {
                    after.Start();
                }
                // Turns true 500 ms after 0x610, so any stage message that still came would be in
                // the list the test checks.
                return after.ElapsedMilliseconds > 500;
            };
        }

        /// <summary>
        /// 工作表各行的单元格文本
        /// </summary>
        private static List<string[]> Rows(string path, string sheetName)
        {
            ISheet sheet = Workbook.GetWorkbook(path).GetSheet(sheetName);
            // Null rows are skipped. LastCellNum is −1 for a row without cells, which Math.Max
            // turns into an empty array, and missing cells read as empty text.
            return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(r => r != null)
                .Select(r => Enumerable.Range(0, Math.Max(0, (int)r.LastCellNum)).Select(c => r.GetCell(c)?.ToString() ?? "").ToArray()).ToList();
        }

        /// <summary>
        /// Single throws unless exactly one row has the code in that column, so a duplicated item
        /// fails the test too.
        /// </summary>
        private static double Quantity(List<string[]> rows, int codeColumn, string code, int quantityColumn) =>
            double.Parse(rows.Single(r => r.Length > codeColumn && r[codeColumn] == code)[quantityColumn]);

        /// <summary>
        /// 临时改写 config.xml 运行，之后还原
        /// </summary>
        private static void WithConfig(string from, string to, Action run)
        {
            string configPath = Path.Combine(GlobalSet.ConfigPath, "config.xml");
            string config = File.ReadAllText(configPath);
            // Failing when the text to replace isn't there stops a test from quietly running with
            // the config unchanged.
            Assert.Contains(from, config);
            // Replace changes every occurrence. For example, SpecialType> turns both <SpecialType>
            // and </SpecialType> into their NoSpecialType forms.
            File.WriteAllText(configPath, config.Replace(from, to));
            try
            {
                run();
            }
            finally
            {
                // Writes back the text read before the change, even when the run throws.
                File.WriteAllText(configPath, config);
            }
        }

        /// <summary>
        /// 示例模型项目的做法：地面、墙面、天棚
        /// </summary>
        private static void SetPractices(bool insert)
        {
            int projId = SqliteHelp.GetRvtProjId("model.json");
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(GlobalSet.ModulePath, "sy_bim.db") + ";Version=3;"))
            {
                con.Open();
                // Items are deleted before their practices, since the subquery needs the practices
                // to find them.
                var delete = new SQLiteCommand("delete from PracticeItem where practice_id in (select id from Practice where proj_id = @proj); delete from Practice where proj_id = @proj;", con);
                delete.Parameters.AddWithValue("@proj", projId);
                delete.ExecuteNonQuery();
                var practices = new[] { ("地面做法", "Flooring", "011101"), ("墙面做法", "Metope", "011201"), ("天棚做法", "Ceiling", "011301") };
                // With insert false the loop has no entries, so only the deletion happens.
                foreach (var (name, place, code) in insert ? practices : new (string, string, string)[0])
                {
                    // last_insert_rowid() links each item to the practice inserted just before it
                    // in the same command. Each item gets geo_property 10 and no steel mesh, and
                    // each practice colour 0.
                    var cmd = new SQLiteCommand("insert into Practice(proj_id, name, place, color) values(@proj, @name, @place, 0); "
                        + "insert into PracticeItem(practice_id, code, geo_property, has_steel_mesh, steel_diameter, steel_space) values(last_insert_rowid(), @code, 10, 0, 0, 0);", con);
                    cmd.Parameters.AddWithValue("@proj", projId);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@place", place);
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void Az_RunsTheStagesAndExportsPipesAndCableTrayWithFittings()
        {
            string reportName = null;
            List<int> msgs = Analyse(true, form =>
            {
                reportName = form.CurrentTask.GetReportName();
                Assert.Equal("完成", form.lblPrompt.Text);
                Assert.Equal("国标安装成本测算清单表", form.reoGridControl1.CurrentWorksheet.Name);
                // 窗体显示输出的清单
                Assert.Contains(Enumerable.Range(0, form.reoGridControl1.CurrentWorksheet.Rows), r => form.reoGridControl1.CurrentWorksheet[r, 1] == "031001006001");
                // 两个管件没有构件分类编码
                Assert.Equal(new[] { "1009", "1011" }, form.dgvError.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value.ToString()));
            });

            // 五个安装构件（两根管道、管件、桥架、桥架配件），各报一次进度
            Assert.Equal(new[] { 0x600, 0x601 }.Concat(Enumerable.Repeat(0x500, 5)).Concat(new[] { 0x602, 0x603 }), msgs);
            // The cost report is the output template's name under the export prefix.
            Assert.Equal(ExportPath("国标清单输出模板.xlsx"), reportName);
            // 管道长度含到管件的距离：(10 + 0.5) + (9.5 + 0.5) ft，桥架 20 + 0.5 ft
            List<string[]> cost = Rows(reportName, "国标安装成本测算清单表");
            // 20.5 ft × 0.3048 = 6.2484 m, compared to 6 decimals.
            Assert.Equal(20.5 * 0.3048, Quantity(cost, 1, "031001006001", 8), 6);
            Assert.Equal(20.5 * 0.3048, Quantity(cost, 1, "030411003001", 8), 6);
            List<string[]> materials = Rows(reportName, "国标安装全部材料测算清单表");
            // The materials sheet lists items by type name in column 1.
            Assert.Equal(20.5 * 0.3048, Quantity(materials, 1, "PVC-U 给水管", 8), 6);
            Assert.Equal(20.5 * 0.3048, Quantity(materials, 1, "槽式电缆桥架 200x100", 8), 6);
            List<string[]> levels = Rows(ExportPath("楼层工程量.xlsx"), "楼层工程量");
            // Row 0 is the heading. Each item row starts with level, number, code, name and unit.
            Assert.Equal(new[] { "1F", "1", "031001006001", "给水塑料管", "m" }, levels[1].Take(5));
            Assert.Equal(new[] { "1F", "2", "030411003001", "桥架", "m" }, levels[2].Take(5));
            // The heading plus two items.
            Assert.Equal(3, levels.Count);
        }

        [Fact]
        public void Tj_ExportsWallsFloorAndTheRoomsPractices()
        {
            // Practices are written before the run and removed in finally, so other tests see
            // none.
            SetPractices(true);
            try
            {
                Analyse(false, form =>
                {
                    Assert.Equal("完成", form.lblPrompt.Text);
                    Assert.Equal("国标土建成本测算清单表", form.reoGridControl1.CurrentWorksheet.Name);
                    // 未编码的混凝土墙和窗
                    Assert.Equal(new[] { "1002", "1006" }, form.dgvError.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value.ToString()));
                });
            }
            finally
            {
                SetPractices(false);
            }

            List<string[]> cost = Rows(ExportPath("国标清单输出模板.xlsx"), "国标土建成本测算清单表");
            // 墙 30 × 12 × 0.656 ft 减去窗洞 4 × 5 × 0.656 ft；楼板 30 × 20 × 0.394 ft
            Assert.Equal((360 - 20) * 0.656 * Math.Pow(0.3048, 3), Quantity(cost, 1, "010402001001", 8), 6);
            Assert.Equal(600 * 0.394 * Math.Pow(0.3048, 3), Quantity(cost, 1, "010505001001", 8), 6);
            // 房间 30 × 20 ft，周长 100 ft，高 12 ft
            Assert.Equal(600 * 0.09290304, Quantity(cost, 1, "011101001001", 8), 6);
            // Wall practice: perimeter 100 × height 12 = 1200 ft².
            Assert.Equal(1200 * 0.09290304, Quantity(cost, 1, "011201001001", 8), 6);
            Assert.Equal(600 * 0.09290304, Quantity(cost, 1, "011301001001", 8), 6);
            // On the materials sheet the practice's code 011101 stands in column 2.
            Assert.Equal(600 * 0.09290304, Quantity(Rows(ExportPath("国标清单输出模板.xlsx"), "国标土建全部材料测算清单表"), 2, "011101", 8), 6);
            List<string[]> levels = Rows(ExportPath("楼层工程量.xlsx"), "楼层工程量");
            // The level sheet puts the floor practice on 1F and the slab on 2F.
            Assert.Contains(levels, r => r[0] == "1F" && r[2] == "011101001001");
            Assert.Contains(levels, r => r[0] == "2F" && r[2] == "010505001001");
        }

        [Fact]
        public void CalcByLevel_GivesLevelHeadings()
        {
            // Turns level grouping on for one civil run; the form itself needs no checks.
            WithConfig("<IsCalcByLevel>False</IsCalcByLevel>", "<IsCalcByLevel>True</IsCalcByLevel>", () => Analyse(false, form => { }));

            List<string> firstCells = Rows(ExportPath("国标清单输出模板.xlsx"), "国标土建成本测算清单表").Select(r => r[0]).ToList();
            int level1 = firstCells.IndexOf("1F"), level2 = firstCells.IndexOf("2F");
            // Level headings lose their marker, so 1F and 2F stand as plain first cells. 1F must
            // come after the sheet's top rows and before 2F.
            Assert.True(level1 > 1 && level2 > level1, string.Join("|", firstCells));
            // 墙在 1F 下，楼板在 2F 下
            List<string> codes = Rows(ExportPath("国标清单输出模板.xlsx"), "国标土建成本测算清单表").Select(r => r.Length > 1 ? r[1] : "").ToList();
            // InRange is inclusive; the heading rows themselves hold no code.
            Assert.InRange(codes.IndexOf("010402001001"), level1, level2);
            Assert.True(codes.IndexOf("010505001001") > level2);
        }

        [Fact]
        public void UnreadableTemplate_StopsTheRunWithItsMessage()
        {
            // Console output is captured to catch the message that the failed template read
            // writes, and it is restored in finally.
            var output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                WithConfig("<QuantityTemplate>国标清单算量模板.xlsx</QuantityTemplate>", "<QuantityTemplate>缺少的模板.xlsx</QuantityTemplate>", () =>
                {
                    // 读模板失败只发 0x610，不再进入下一阶段
                    List<int> msgs = Analyse(true, form =>
                    {
                        // The start button is enabled again after the stop.
                        Assert.Equal("已停止", form.lblPrompt.Text);
                        Assert.True(form.btnStart.Enabled);
                    }, StoppedAndSettled());
                    Assert.Equal(new[] { 0x610 }, msgs);
                });
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // The captured text holds the template failure message.
            Assert.Contains("提示: read template fail", output.ToString());
        }

        [Fact]
        public void FailedCalc_StopsTheRunWithoutAReport()
        {
            // 没有 SpecialType 节点，第一个构件就算不了
            WithConfig("SpecialType>", "NoSpecialType>", () =>
            {
                List<int> msgs = Analyse(true, form => Assert.Equal("已停止", form.lblPrompt.Text), StoppedAndSettled());
                // One progress message for the first component, then the stop; no 0x602 follows.
                Assert.Equal(new[] { 0x600, 0x601, 0x500, 0x610 }, msgs.Take(4));
                Assert.DoesNotContain(0x602, msgs);
            });
        }

        [Fact]
        public void CancelDuringCalc_StopsTheRun()
        {
            // Clicks cancel from inside the first 0x500 message, before the form itself handles
            // that message.
            List<int> msgs = Analyse(true, form =>
            {
                Assert.Equal("已停止", form.lblPrompt.Text);
                Assert.Null(form.CurrentTask.GetReportName());
                // No worksheets are shown after a cancel.
                Assert.Empty(form.reoGridControl1.Worksheets);
            }, onProgress: form => form.btnCancel.PerformClick());

            // 取消在下一个构件之前生效
            Assert.Equal(new[] { 0x600, 0x601, 0x500, 0x610 }, msgs);
        }
    }
}
