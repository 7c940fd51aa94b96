/*
 * Four Revit external commands share one entry sequence: confirm a user is logged in, confirm that
 * some element type in the active document has the type parameter "构件分类编码", hook application and
 * document events, then open a form on the active UI document. _Initialize holds the checks and
 * the event hooks. Its static constructor runs GlobalSet.Create before any of its static members
 * is first used. Each command catches any exception from the checks or its form, shows the message
 * through Common.ShowExceptionMsg and returns Failed.
 */
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PelvaRex.EndPoint
{
    internal class _Initialize
    {
        /// <summary>
        /// A static constructor runs once, before the first use of any _Initialize static member,
        /// so GlobalSet.Create has run by the time CheckLoginStatus reads GlobalSet.User.
        /// </summary>
        static _Initialize()
        {
            GlobalSet.Create();
        }

        /// <summary>
        /// Throws instead of returning a flag, so the calling command's catch block shows "请先登录"
        /// and returns Failed.
        /// </summary>
        public static void CheckLoginStatus()
        {
            if (GlobalSet.User == null)
            {
                throw new Exception("请先登录");
            }
        }

        /// <summary>
        /// Returns at the first element type on which the lookup finds "构件分类编码" and throws only
        /// after every returned type has been checked. If the collector returns no types at all,
        /// this throws too.
        /// </summary>
        public static void CheckCodeParameterExist(Autodesk.Revit.DB.Document doc)
        {
            var types = RevitTools.SingleDoc._Collector.GetElements(doc, typeof(Autodesk.Revit.DB.ElementType), null).Cast<Autodesk.Revit.DB.ElementType>().ToList();
            foreach (var type in types)
            {
                if (RevitTools.SingleDoc._Parameter.GetParameter(type, "构件分类编码") != null)
                {
                    return;
                }
            }

            throw new Exception("找不到类型参数\"构件分类编码\"，请先添加");
        }

        /// <summary>
        /// 初始化时必须进行的事项
        /// </summary>
        /// <param name="uiApp"></param>
        public static void RegistEvent(Autodesk.Revit.UI.UIApplication uiApp)
        {
            // The checks in each command run before this call, so a run that fails a check hooks
            // no events.
            RegistAssemblyResolveEvent();
            RegistApplicationInitializedEvent(uiApp);
            RegistApplicationClosedEvent(uiApp);
            RegistDocumentClosedEvent(uiApp);
        }

        // 软件初始化
        private static void RegistApplicationInitializedEvent(Autodesk.Revit.UI.UIApplication uiApp)
        {
            // Removing before adding keeps a single subscription per handler across repeated
            // command runs. Removing a handler that is not subscribed does nothing, so the first
            // run also works.
            uiApp.Application.ApplicationInitialized -= ApplicationInitializedHandler;
            uiApp.Application.ApplicationInitialized += ApplicationInitializedHandler;
        }

        // 退出软件
        private static void RegistApplicationClosedEvent(Autodesk.Revit.UI.UIApplication uiApp)
        {
            uiApp.ApplicationClosing -= ApplicationClosingHandler;
            uiApp.ApplicationClosing += ApplicationClosingHandler;
        }

        // 打开文档
        private static void RegistDocumentOpened(Autodesk.Revit.ApplicationServices.ControlledApplication app)
        {
            app.DocumentOpened -= DocumentOpenedHandler;
            app.DocumentOpened += DocumentOpenedHandler;
        }

        // 文档关闭
        private static void RegistDocumentClosedEvent(Autodesk.Revit.UI.UIApplication uiApp)
        {
            uiApp.Application.DocumentClosed -= DocumentClosedHandler;
            uiApp.Application.DocumentClosed += DocumentClosedHandler;
        }

        // 支持加载其他程序集
        private static void RegistAssemblyResolveEvent()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolveHandler;
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
        }

        /// <summary>
        ///  支持加载其他程序集
        /// </summary>
        private static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            //解析引用的外部Dll，写绝对路径
            string tempName = new AssemblyName(args.Name).Name + ".dll";
            string coderefdll = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), tempName);
            if (System.IO.File.Exists(coderefdll)) return Assembly.LoadFrom(coderefdll);

            // Returning null lets any other AssemblyResolve handler try. If none succeeds, the
            // load fails as usual.
            return null;
        }

        // 软件初始化
        private static void ApplicationInitializedHandler(object sender, Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs args)
        {
        }

        // 软件退出
        private static void ApplicationClosingHandler(object sender, Autodesk.Revit.UI.Events.ApplicationClosingEventArgs args)
        {
        }

        // 打开文档
        private static void DocumentOpenedHandler(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs args)
        {
        }

        // 文档关闭事件
        private static void DocumentClosedHandler(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs e)
        {
            // Runs on the close of any document, not only the document a form was opened for.
            FormCollection fc = System.Windows.Forms.Application.OpenForms;
            // The loop counts down because Close takes a form out of OpenForms, which would shift
            // the indices of the forms after it in a forward loop.
            for (int i = fc.Count - 1; i >= 0; i--)
            {
                // Only forms whose CompanyName, taken from the form's assembly attribute, equals
                // "Dorrovex" are closed.
                if (fc[i].CompanyName == "Dorrovex")
                {
                    fc[i].Close();
                }
            }
        }
    }

    #region Intelligence Code

    /// <summary>
    /// 智能编码
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class IntelligenceCode : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// ShowDialog is modal, so Execute returns Succeeded only after the form closes.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                _Initialize.CheckLoginStatus();

                // With no document open, ActiveUIDocument is null and reading Document throws. The
                // catch below turns that into a Failed result.
                _Initialize.CheckCodeParameterExist(commandData.Application.ActiveUIDocument.Document);

                _Initialize.RegistEvent(commandData.Application);

                var autoCodeForm = new App.Cost.Pretreatment.IntelligenceCode.IntelligenceCodeForm(commandData.Application.ActiveUIDocument);
                autoCodeForm.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The ref message argument is left unchanged, so the user sees only this dialog's
                // text.
                Common.ShowExceptionMsg(ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>
    /// 材料定义
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class MaterialDef : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Follows the same check, register and show order as IntelligenceCode, and it also opens
        /// its form modally.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                _Initialize.CheckLoginStatus();

                _Initialize.CheckCodeParameterExist(commandData.Application.ActiveUIDocument.Document);

                _Initialize.RegistEvent(commandData.Application);

                var materialDefForm = new App.Cost.Pretreatment.MaterialSet.MaterialDefForm(commandData.Application.ActiveUIDocument);
                materialDefForm.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
    #endregion

    #region Decoration Place

    /// <summary>
    /// 设置做法
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class SetPractice : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Execute returns as soon as the form is shown, so exceptions raised later inside the form
        /// never reach this catch.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                _Initialize.CheckLoginStatus();

                _Initialize.CheckCodeParameterExist(commandData.Application.ActiveUIDocument.Document);

                _Initialize.RegistEvent(commandData.Application);

                var setPracticeForm = new App.Cost.Pretreatment.DecorationPlace.SetPracticeForm(commandData.Application.ActiveUIDocument);
                // 非模态显示：布置通过外部事件进行，窗体保持打开，文档关闭时由DocumentClosedHandler关闭
                setPracticeForm.Show();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
    #endregion

    #region List Analysis

    /// <summary>
    /// 工程量分析
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class ListAnalysis : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Same order as the other commands. ShowDialog blocks until the quantity form closes.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                _Initialize.CheckLoginStatus();

                _Initialize.CheckCodeParameterExist(commandData.Application.ActiveUIDocument.Document);

                _Initialize.RegistEvent(commandData.Application);

                var listAnalysisForm = new App.Cost.Quantity.ListAnalysisForm(commandData.Application.ActiveUIDocument);
                listAnalysisForm.ShowDialog();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                Common.ShowExceptionMsg(ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
    #endregion
}
