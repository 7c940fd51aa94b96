/*
 * Returns a document's file name, with extension, taken from its path, or null for a null
 * document.
 */
namespace PelvaRex.RevitTools.SingleDoc
{
    internal class _Generic
    {
        public string GetDocumentName(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return null;
            return System.IO.Path.GetFileName(doc.PathName);
        }
    }
}
