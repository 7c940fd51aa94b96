/*
 * Hosts one quantity analysis run. The user picks installation or civil works, and Start creates
 * the matching task and begins its first stage. Each later stage is begun here when the task posts
 * a window message back: 0x600 collects elements, 0x601 calculates, 0x602 writes the report, 0x603
 * shows it, 0x500 updates the progress text and 0x610 stops. Every stage takes its background
 * worker from CreateBackground, and the form keeps the latest one so Cancel can reach it. When the
 * run finishes, ShowReport loads the saved workbook into the grid and lists the elements whose
 * mapping failed.
 */
using Autodesk.Revit.UI;
using PelvaRex.App.Cost.Quantity.Task;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using unvell.ReoGrid;

namespace PelvaRex.App.Cost.Quantity
{
    /// <summary>
    /// 工程量分析：选择安装或土建后开始，各阶段由任务发来的消息驱动，完成后显示输出的清单和映射失败的构件
    /// </summary>
    public class ListAnalysisForm : Form
    {
        public UIDocument UiDoc { get; set; }

        public RadioButton rdoAz;

        public RadioButton rdoTj;

        public Button btnStart;

        public Button btnCancel;

        public ProgressBar progressBar1;

        public Label lblPrompt;

        public ReoGridControl reoGridControl1;

        public DataGridView dgvError;

        /// <summary>
        /// 当前的任务；只有运行中的任务才处理阶段消息，0x610 之后该任务的阶段消息都被忽略
        /// </summary>
        internal ITask CurrentTask { get; private set; }

        /// <summary>
        /// Besides gating message handling, SetRunning ties Start, both radio buttons and Cancel to
        /// this flag.
        /// </summary>
        private bool IsRunning { get; set; }

        /// <summary>
        /// Only the latest worker is kept, so a cancel request can reach only the stage that is
        /// running now.
        /// </summary>
        private BackgroundWorker Bw { get; set; }

        public ListAnalysisForm(UIDocument uiDoc)
        {
            this.UiDoc = uiDoc;
            Text = "工程量分析";
            Width = 1200;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;

            rdoAz = new RadioButton { Name = "rdoAz", Text = "安装", Checked = true, AutoSize = true };
            rdoTj = new RadioButton { Name = "rdoTj", Text = "土建", AutoSize = true };
            btnStart = new Button { Name = "btnStart", Text = "开始", Width = 80 };
            btnStart.Click += BtnStart_Click;
            btnCancel = new Button { Name = "btnCancel", Text = "取消", Width = 80, Enabled = false };
            btnCancel.Click += BtnCancel_Click;
            progressBar1 = new ProgressBar { Name = "progressBar1", Width = 300 };
            lblPrompt = new Label { Name = "lblPrompt", AutoSize = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            panel.Controls.AddRange(new Control[] { rdoAz, rdoTj, btnStart, btnCancel, progressBar1, lblPrompt });

            reoGridControl1 = new ReoGridControl { Name = "reoGridControl1", Dock = DockStyle.Fill };
            dgvError = new DataGridView { Name = "dgvError", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false };
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Id", HeaderText = "构件Id" });
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CategoryName", HeaderText = "类别" });
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "FamilyName", HeaderText = "族" });
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TypeName", HeaderText = "类型" });
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Code", HeaderText = "构件分类编码" });
            dgvError.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ErrMsg", HeaderText = "错误信息", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(reoGridControl1);
            split.Panel2.Controls.Add(dgvError);
            Controls.Add(split);
            Controls.Add(panel);
            // The report grid gets the top 520 pixels, and the error list gets the rest.
            split.SplitterDistance = 520;
        }

        /// <summary>
        /// 每个阶段新建一个后台任务，并作为当前任务供取消使用
        /// </summary>
        public BackgroundWorker CreateBackground()
        {
            // Replacing Bw on every call keeps Cancel pointed at the current stage's worker.
            this.Bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            return this.Bw;
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            try
            {
                // The template file name comes from config.xml, and the full path is built below
                // as ConfigPath/算量模板/name.
                string quantityTemplateName = Common.GetXmlNodeInnerText(Path.Combine(GlobalSet.ConfigPath, "config.xml"), @"Config/QuantityTemplate");
                // rdoAz picks Calc_GB_AZ and anything else picks Calc_GB_TJ; the task keeps this
                // form so it can post messages back to it.
                this.CurrentTask = rdoAz.Checked ? (ITask)new Calc_GB_AZ(this) : new Calc_GB_TJ(this);
                // IsRunning must be true before Run starts, because WndProc drops any stage
                // message that arrives while it is false.
                SetRunning(true, "正在读取模板");
                this.CurrentTask.Run(Path.Combine(GlobalSet.ConfigPath, "算量模板", quantityTemplateName));
            }
            catch (Exception ex)
            {
                // A failure in reading the config, creating the task or starting the first stage
                // returns the form to idle.
                Common.ShowExceptionMsg(ex.Message);
                SetRunning(false, "已停止");
            }
        }

        // 只有计算阶段可以取消
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Only the Calc stage sets its cancel flag to true. CancelAsync merely sets
            // CancellationPending; the worker checks it once per element, and its completion then
            // posts 0x610.
            if (this.IsRunning && this.CurrentTask.GetIsCanCancel())
            {
                this.Bw.CancelAsync();
            }
        }

        private void SetRunning(bool isRunning, string prompt)
        {
            this.IsRunning = isRunning;
            // Start and both radio buttons stay disabled while running, so the discipline cannot
            // change before ShowReport reads rdoAz.Checked to pick a sheet.
            btnStart.Enabled = rdoAz.Enabled = rdoTj.Enabled = !isRunning;
            btnCancel.Enabled = isRunning;
            lblPrompt.Text = prompt;
        }

        protected override void WndProc(ref Message m)
        {
            if (this.IsRunning)
            {
                try
                {
                    switch (m.Msg)
                    {
                        case 0x600:
                            lblPrompt.Text = "正在获取构件";
                            // GetRevitInstance only starts another worker and returns; that
                            // worker's completion posts 0x601.
                            this.CurrentTask.GetRevitInstance();
                            break;
                        case 0x601:
                            this.CurrentTask.Calc();
                            break;
                        case 0x602:
                            lblPrompt.Text = "正在生成报表";
                            this.CurrentTask.GenerateReport();
                            break;
                        case 0x603:
                            ShowReport();
                            SetRunning(false, "完成");
                            break;
                        case 0x500:
                            // 0x500 arrives through SendMessage with LParam pointing at an
                            // Each_Report_Param, and GetLParam marshals it back into the struct,
                            // giving text such as "正在计算 3/200".
                            var param = (Win32Api.Each_Report_Param)m.GetLParam(typeof(Win32Api.Each_Report_Param));
                            lblPrompt.Text = $"{param.Prompt} {param.Current}/{param.Total}";
                            break;
                        case 0x610:
                            // The task has already shown any error, so this only resets the
                            // buttons and the prompt.
                            SetRunning(false, "已停止");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception while starting a stage or showing the report ends the run here.
                    Common.ShowExceptionMsg(ex.Message);
                    SetRunning(false, "已停止");
                }
            }
            // Base processing runs for every message, whether it was handled above or not.
            base.WndProc(ref m);
        }

        /// <summary>
        /// 显示输出的清单和映射失败的构件
        /// </summary>
        private void ShowReport()
        {
            // Opens the workbook saved by the task's report stage.
            new ReportRender(reoGridControl1).Show(this.CurrentTask.GetReportName());
            // 输出模板含安装和土建的表，显示所选专业的成本测算清单表
            Worksheet sheet = reoGridControl1.GetWorksheetByName(rdoAz.Checked ? "国标安装成本测算清单表" : "国标土建成本测算清单表");
            if (sheet != null)
            {
                reoGridControl1.CurrentWorksheet = sheet;
            }
            // If the task has no results, DataSource becomes null and the list shows nothing.
            // Otherwise each ErrorInfo binds to the columns through the property names Id,
            // CategoryName, FamilyName, TypeName, Code and ErrMsg.
            dgvError.DataSource = this.CurrentTask.GetCalcResults()?.Where(s => s.MapResult?.ErrorInfo != null).Select(s => s.MapResult.ErrorInfo).ToList();
        }
    }
}
