/*
 * Deletes one element inside its own transaction, with failures passed to FailureHandler. A null
 * element, or one that is no longer valid, is left alone.
 */
using Autodesk.Revit.DB;

namespace PelvaRex.RevitTools.SingleDoc
{
    internal class _ModifyModelUtils
    {
        // 删除元素
        public static void DeleteElement(Element element)
        {
            if (element == null) return;
            if (!element.IsValidObject) return;

            // This starts its own Transaction, so calling it while another transaction is open on
            // the same document throws.
            using (Transaction trans = new Transaction(element.Document, "delete element"))
            {
                FailureHandler failureHandler = new FailureHandler();
                FailureHandlingOptions failOpt = trans.GetFailureHandlingOptions();
                failOpt.SetFailuresPreprocessor(failureHandler);
                trans.SetFailureHandlingOptions(failOpt);

                trans.Start();
                element.Document.Delete(element.Id);
                trans.Commit();
            }
        }
    }
}
