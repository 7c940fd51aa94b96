/*
 * Runs the civil-works quantity stages on background workers and keeps each stage's output on the
 * task so later stages and the form can read it. Run stores the template table, GetRevitInstance
 * stores the elements, Calc stores the result list, and GenerateReport writes the workbooks and
 * stores the saved file name. Report generation copies an output template to a temp file, fills a
 * cost sheet and an all-materials sheet either per floor or overall as config.xml says, and saves
 * the workbook into the plugin's Export folder. Every error path shows its message here before it
 * signals the form.
 */
namespace PelvaRex.App.Cost.Quantity.Task
{
    using Autodesk.Revit.DB;
    using PelvaRex;
    using PelvaRex.App.Cost.Quantity.Calc;
    using PelvaRex.App.Cost.Quantity.Report;
    using PelvaRex.App.Cost.Quantity.Report.TJ;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;

    /// <summary>
    /// 土建算量：Calc_GB_AZ 的孪生，读模板的“土建”表、取土建构件、写两张土建清单表。
    /// Drives four background stages, each started by the form. Run reads the template,
    /// GetRevitInstance collects elements, Calc computes results and GenerateReport writes the
    /// spreadsheet. Calc needs both Elements and DtTemplate from the earlier stages. Each stage's
    /// completed handler posts its own message to the form; a stage that fails posts 0x610 and
    /// marks itself cancelled, so its completed handler starts no further stage.
    /// </summary>
    internal class Calc_GB_TJ : ITask
    {
        public Calc_GB_TJ(ListAnalysisForm invokeForm)
        {
            // Every stage needs the form for its worker, its window handle and the active
            // document.
            if (invokeForm == null)
            {
                throw new Exception("invokeForm is null");
            }
            this.InvokeForm = invokeForm;
        }

        /// <summary>
        /// The form reads this to decide whether Cancel does anything.
        /// </summary>
        public bool GetIsCanCancel() =>
            this.IsCanCancel;

        public string GetReportName() =>
            this.ReportName;

        public List<CalcResult> GetCalcResults() =>
            this.CalcResults;

        private ListAnalysisForm InvokeForm { get; set; }

        /// <summary>
        /// Set by GetRevitInstance and read by Calc.
        /// </summary>
        private List<Element> Elements { get; set; }

        private BackgroundWorker Bw { get; set; }

        private string TemplatePath { get; set; }

        /// <summary>
        /// Set by Run; handed to every calculator and to the per-floor report.
        /// </summary>
        public DataTable DtTemplate { get; set; }

        public bool IsCanCancel { get; set; }

        public string ReportName { get; set; }

        /// <summary>
        /// Replaced by each Calc run, then read by GenerateReport and by the form through
        /// GetCalcResults.
        /// </summary>
        private List<CalcResult> CalcResults { get; set; }

        public void Run(string templatePath)
        {
            // Every stage except Calc turns cancelling off again.
            this.IsCanCancel = false;
            if (string.IsNullOrEmpty(templatePath))
            {
                throw new Exception("templatePath is null");
            }
            this.TemplatePath = templatePath;
            // Taking the worker from the form keeps the form's Bw on the worker of this stage.
            this.Bw = this.InvokeForm.CreateBackground();
            this.Bw.DoWork += new DoWorkEventHandler(this.Run_DoWork);
            this.Bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Run_RunWorkerCompleted);
            // Run returns at once, so the form's click handler finishes before the template is
            // read.
            this.Bw.RunWorkerAsync();
        }

        private void Run_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Reads the "土建" sheet of the template. A null table is turned into an exception
                // so it goes through the same error path.
                this.DtTemplate = ExcelHelp.ImportToDataTable(this.TemplatePath, "土建");
                if (this.DtTemplate == null)
                {
                    throw new Exception("read template fail");
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                // PostMessage only queues the message for the form's thread; setting e.Cancel
                // makes the completed handler see Cancelled and start no next stage.
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
                e.Cancel = true;
            }
        }

        private void Run_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    // 0x600 makes the form call GetRevitInstance.
                    Win32Api.PostMessage(this.InvokeForm.Handle, 0x600, 0, 0);
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
            }
        }

        public void GetRevitInstance()
        {
            this.IsCanCancel = false;
            this.Bw = this.InvokeForm.CreateBackground();
            this.Bw.DoWork += new DoWorkEventHandler(this.GetRevitInstance_DoWork);
            this.Bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.GetRevitInstance_RunWorkerCompleted);
            this.Bw.RunWorkerAsync();
        }

        private void GetRevitInstance_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The true argument is passed as-is to CalcSet.GetTjCalcInstance.
                this.Elements = CalcSet.GetTjCalcInstance(this.InvokeForm.UiDoc.Document, true);
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
                e.Cancel = true;
            }
        }

        private void GetRevitInstance_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    // 0x601 makes the form call Calc.
                    Win32Api.PostMessage(this.InvokeForm.Handle, 0x601, 0, 0);
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
            }
        }

        public void Calc()
        {
            // Calc is the only stage that lets the form's Cancel button act.
            this.IsCanCancel = true;
            this.Bw = this.InvokeForm.CreateBackground();
            this.Bw.DoWork += new DoWorkEventHandler(this.Calc_DoWork);
            // Calc is the only stage that reports progress, so only its worker gets this handler.
            this.Bw.ProgressChanged += new ProgressChangedEventHandler(this.Calc_ProgressChanged);
            this.Bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Calc_RunWorkerCompleted);
            this.Bw.RunWorkerAsync();
        }

        public void Calc_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The level, component, material and special-type data are loaded on every run,
                // before any element is calculated.
                CalcSet.LoadLevels(this.InvokeForm.UiDoc.Document);
                CalcFeatures.LoadComponentInfo();
                // Material definitions are selected by the model's file name.
                CalcFeatures.LoadMaterialDef(Path.GetFileName(this.InvokeForm.UiDoc.Document.PathName));
                CalcFactory.LoadSpecialTypeNode();
                // A new list discards the results of any earlier run.
                this.CalcResults = new List<CalcResult>();
                // Maximum is the element count and the reported progress is the 1-based index, so
                // the bar hits Maximum on the last element. For 200 elements it goes 1, 2, … 200.
                // ReportProgress here carries a count, not a percentage.
                // The bar belongs to the form's thread, so its maximum is set there.
                this.InvokeForm.Invoke(new Action(() => this.InvokeForm.progressBar1.Maximum = this.Elements.Count));
                for (int i = 0; i < this.Elements.Count; i++)
                {
                    // Cancellation is checked once per element, before that element is processed,
                    // and results from elements already done stay in CalcResults.
                    if (this.Bw.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    int current = i + 1;
                    this.Bw.ReportProgress(current);
                    Win32Api.Each_Report_Param param = new Win32Api.Each_Report_Param();
                    param.Prompt = "正在计算";
                    param.Current = current;
                    param.Total = this.Elements.Count;
                    // SendMessage waits until the form has handled the message, so param is still
                    // valid while the form marshals it.
                    Win32Api.SendMessage(this.InvokeForm.Handle, 0x500, 0, ref param);
                    // A null calculator means the element is skipped, and it adds no result.
                    ICalc calc = CalcFactory.CreateCalcInstance(this.Elements[i], this.DtTemplate);
                    if (calc != null)
                    {
                        this.CalcResults.AddRange(calc.Start());
                    }
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
                e.Cancel = true;
            }
        }

        private void Calc_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // This handler runs on the form's thread, and a failure here is only shown; the
                // calculation keeps going.
                this.InvokeForm.progressBar1.Value = e.ProgressPercentage;
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
            }
        }

        public void Calc_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A cancelled calculation posts 0x610, the same message the error paths send (a
                // failed one has sent it already).
                if (e.Cancelled)
                {
                    Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
                }
                else
                {
                    // 0x602 makes the form call GenerateReport.
                    Win32Api.PostMessage(this.InvokeForm.Handle, 0x602, 0, 0);
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
            }
        }

        public void GenerateReport()
        {
            this.IsCanCancel = false;
            // The worker stays in a local variable, while the form's Bw still refers to it for the
            // form's own use.
            BackgroundWorker worker = this.InvokeForm.CreateBackground();
            worker.DoWork += new DoWorkEventHandler(this.GenerateReport_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.GenerateReport_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }

        public void GenerateReport_DoWork(object sender, DoWorkEventArgs e)
        {
            string tempFile = null;
            try
            {
                // With no results, nothing is written and ReportName keeps its old value, yet the
                // completion still posts 0x603.
                if (this.CalcResults != null)
                {
                    // Create reads this static table, so it must be set first.
                    LevelQuantityReport.DtTemplate = this.DtTemplate;
                    // The per-floor workbook is written first, so a failure there skips the main
                    // report.
                    LevelQuantityReport.Create(this.CalcResults, this.InvokeForm.UiDoc.Document.PathName);
                    string tempPath = Path.Combine(GlobalSet.ConfigPath, @"Temp");
                    Directory.CreateDirectory(tempPath);
                    tempFile = Path.Combine(tempPath, "tempQuantity.xlsx");
                    string quantityTemplateName = Common.GetXmlNodeInnerText(Path.Combine(GlobalSet.ConfigPath, "config.xml"), @"Config/QuantityTemplate");
                    string quantityTemplatePath = Path.Combine(GlobalSet.ConfigPath, "算量模板", quantityTemplateName);
                    // CalcSet maps the quantity template name to the name of the output template.
                    string exportTemplateName = CalcSet.GetOutPutTemplate(quantityTemplateName);
                    // The copy overwrites any earlier temp file and leaves the output template
                    // untouched.
                    File.Copy(Path.Combine(GlobalSet.ConfigPath, "输出模板", exportTemplateName), tempFile, true);
                    NPOI.SS.UserModel.IWorkbook workBook = Workbook.GetWorkbook(tempFile);
                    // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                    // spaces; any other value throws and takes the error path.
                    bool isCalcByLevel = bool.Parse(Common.GetXmlNodeInnerText(Path.Combine(GlobalSet.ConfigPath, "config.xml"), @"Config/IsCalcByLevel"));
                    if (isCalcByLevel)
                    {
                        ImplGenTj_ByLevel generate = new ImplGenTj_ByLevel(quantityTemplatePath, workBook.GetSheet("国标土建成本测算清单表"));
                        generate.Run(this.CalcResults);
                        ImplGenTj_Qbcl_ByLevel generate_qbcl = new ImplGenTj_Qbcl_ByLevel(quantityTemplatePath, workBook.GetSheet("国标土建全部材料测算清单表"));
                        generate_qbcl.Run(this.CalcResults);
                    }
                    else
                    {
                        ImplGenTj generate = new ImplGenTj(quantityTemplatePath, workBook.GetSheet("国标土建成本测算清单表"));
                        generate.Run(this.CalcResults);
                        ImplGenTj_Qbcl generate_qbcl = new ImplGenTj_Qbcl(quantityTemplatePath, workBook.GetSheet("国标土建全部材料测算清单表"));
                        generate_qbcl.Run(this.CalcResults);
                    }
                    string filePath = Path.Combine(GlobalSet.ModulePath, @"Export");
                    Directory.CreateDirectory(filePath);
                    // For model "A.rvt" and output template "X.xlsx", the path is
                    // Export/A.rvt_X.xlsx.
                    string exportFileName = Path.Combine(filePath, Path.GetFileName(this.InvokeForm.UiDoc.Document.PathName) + "_" + exportTemplateName);
                    // An existing export is deleted first, so SaveAs writes a fresh file.
                    if (File.Exists(exportFileName))
                    {
                        File.Delete(exportFileName);
                    }
                    Workbook.SaveAs(workBook, exportFileName);
                    // Set only after the save has finished; the form's ShowReport opens this path.
                    this.ReportName = exportFileName;
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
                e.Cancel = true;
            }
            finally
            {
                // The temp workbook is deleted whether generation succeeded or failed. tempFile stays
                // null until the temp path is built, so a failure before that point skips the
                // delete.
                if ((tempFile != null) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        public void GenerateReport_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled)
                {
                    // 0x603 makes the form show the report and end the run.
                    Win32Api.PostMessage(this.InvokeForm.Handle, 0x603, 0, 0);
                }
            }
            catch (Exception exception)
            {
                Common.ShowExceptionMsg(exception.Message);
                Win32Api.PostMessage(this.InvokeForm.Handle, 0x610, 0, 0);
            }
        }
    }
}
