/*
 * Registers a Revit dockable pane that hosts a MaterialAttrForm, and keeps the pane id and the
 * form in static members so later code can find them. The external event handler takes the first
 * selected element and passes it to the UserControl1 inside that stored form. Any exception from
 * that update is shown through Common.ShowExceptionMsg. Register must run first, because Hide and
 * Execute both rely on the static state it sets.
 */
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Windows.Controls;

namespace PelvaRex.App.Cost.Pretreatment.MaterialSet
{
    class MaterialAttrDockablePane
    {
        /// <summary>
        /// 登记dockablePane的ID
        /// </summary>
        public static DockablePaneId DockablePaneId { get; set; }

        /// <summary>
        /// dockablePane的注册方法
        /// </summary>
        /// <param name="application"></param>
        public static void Register(UIControlledApplication application)
        {
            if (application == null)
            {
                return;
            }
            // A fixed GUID gives the pane the same id in every session, so Register and the lookup
            // in Hide refer to the same pane.
            string guid = "A99CA8A8-4A6C-42B4-8A10-4A82984EF199";
            MaterialAttrForm form = new MaterialAttrForm();
            form.Title = "示例属性窗口";
            form.Width = 260;
            form.Height = 500;
            Guid guid1 = new Guid(guid);

            DockablePaneId = new DockablePaneId(guid1);
            application.RegisterDockablePane(DockablePaneId, "示例属性窗口", form as IDockablePaneProvider);
            // The form is stored statically so the external handler can reach the control it
            // hosts.
            MaterialAttrForm.materialAttrForm = form;
        }

        /// <summary>
        /// 隐藏dockablepane窗口
        /// </summary>
        /// <param name="application"></param>
        public static void Hide(UIControlledApplication application)
        {
            if (application == null)
            {
                return;
            }
            // This looks the pane up by the id that Register stored.
            DockablePane dockablePane = application.GetDockablePane(DockablePaneId);
            dockablePane.Hide();
        }
    }

    /// <summary>
    /// 外部事件类，在执行完毕外部事件后触发
    /// </summary>
    public class MaterialAttrFormExternalHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                var selectElementIds = app.ActiveUIDocument.Selection.GetElementIds();
                if (selectElementIds.Count == 0)
                {
                    return;
                }
                // Only the first selected id is used, and an empty selection returns early.
                var selectElement = app.ActiveUIDocument.Document.GetElement(selectElementIds.First());
                var userControl = MaterialAttrForm.materialAttrForm.host.Child as UserControl1;
                userControl.UpdateData(selectElement);
            }
            catch (Exception e)
            {
                // The error is shown to the user as a message and is not rethrown.
                Common.ShowExceptionMsg(e.Message);
            }
        }

        public string GetName()
        {
            return "MaterialAttrFormExternalHandler";
        }
    }
}
