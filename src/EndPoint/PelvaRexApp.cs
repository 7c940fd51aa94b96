using Autodesk.Revit.UI;

namespace PelvaRex.EndPoint
{
    /// <summary>
    /// 插件入口：Revit启动时注册材料属性窗口
    /// </summary>
    public class PelvaRexApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            App.Cost.Pretreatment.MaterialSet.MaterialAttrDockablePane.Register(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
