/*
 * Serves as the content of a Revit dockable pane: a WPF Page that embeds the Windows Forms
 * UserControl1 through a WindowsFormsHost. A static field keeps the registered instance.
 */
using Autodesk.Revit.UI;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace PelvaRex.App.Cost.Pretreatment.MaterialSet
{
    /// <summary>
    /// 材料属性窗口（停靠面板），内嵌显示材料的UserControl1
    /// </summary>
    public class MaterialAttrForm : Page, IDockablePaneProvider
    {
        /// <summary>
        /// 注册的窗口，外部事件通过它找到UserControl1
        /// </summary>
        public static MaterialAttrForm materialAttrForm;

        /// <summary>
        /// 承载UserControl1的宿主
        /// </summary>
        public WindowsFormsHost host;

        public MaterialAttrForm()
        {
            host = new WindowsFormsHost();
            host.Child = new UserControl1();
            Content = host;
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Revit shows this Page itself as the pane's content.
            data.FrameworkElement = this;
        }
    }
}
