// Placeholder, only so that this branch (issue 6) builds with _Initialize.cs back in the build:
// issue 3 brings the real IntelligenceCodeForm and MaterialDefForm. Delete this file when both
// branches are merged.
namespace PelvaRex.App.Cost.Pretreatment.IntelligenceCode
{
    internal class IntelligenceCodeForm : System.Windows.Forms.Form
    {
        public IntelligenceCodeForm(Autodesk.Revit.UI.UIDocument uiDoc) { }
    }
}

namespace PelvaRex.App.Cost.Pretreatment.MaterialSet
{
    internal class MaterialDefForm : System.Windows.Forms.Form
    {
        public MaterialDefForm(Autodesk.Revit.UI.UIDocument uiDoc) { }
    }
}
