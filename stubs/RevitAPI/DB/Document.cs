// A plain stand-in for Revit's API (documents, transactions, collectors), written for this
// project: Revit is not here. The document is in memory; only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();
        private int nextId = 100000;
        internal Document(Autodesk.Revit.ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
            ActiveView = new View { Name = "{三维}" };
            Add(ActiveView, nextId++);
        }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string PathName { get; }
        public string Title => System.IO.Path.GetFileNameWithoutExtension(PathName);
        public bool IsLinked { get; internal set; }
        public bool IsModifiable { get; internal set; }
        public View ActiveView { get; }
        /// <summary>
        /// The faces a user would pick, handed out in order by Selection.PickObject.
        /// </summary>
        internal Queue<Reference> Picks { get; } = new Queue<Reference>();
        internal List<ElementId> Selected { get; } = new List<ElementId>();
        internal IEnumerable<Element> Elements => elements.Values;

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.IntegerValue, out var el) ? el : null;
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        /// <summary>
        /// Revit also deletes the elements that depend on the given one and returns all their ids.
        /// This stub removes only the given id and returns just that id.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable();
            elements.Remove(elementId.IntegerValue);
            return new List<ElementId> { elementId };
        }

        /// <summary>
        /// The saveModified argument is ignored, so nothing is saved, unlike Revit, which saves a
        /// modified document when it is true. Only the closed event is raised.
        /// </summary>
        public bool Close(bool saveModified)
        {
            Application.RaiseDocumentClosed(this);
            return true;
        }

        internal void Add(Element element, int id = 0)
        {
            if (id == 0) CheckModifiable();
            element.Id = new ElementId(id != 0 ? id : nextId++);
            element.Document = this;
            elements[element.Id.IntegerValue] = element;
        }

        private void CheckModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public class FailuresAccessor
    {
        public void DeleteAllWarnings() { }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => Preprocessor = preprocessor;
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        public Transaction(Document document, string name) { this.document = document; }
        private TransactionStatus status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;

        public TransactionStatus Start()
        {
            if (document.IsModifiable) throw new InvalidOperationException("A transaction is already open.");
            document.IsModifiable = true;
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Revit acts on the preprocessor's result, for example rolling back on
        /// ProceedWithRollBack. Here the preprocessor gets an empty accessor, its result is
        /// ignored, and the commit always succeeds.
        /// </summary>
        public TransactionStatus Commit()
        {
            options.Preprocessor?.PreprocessFailures(new FailuresAccessor());
            document.IsModifiable = false;
            return status = TransactionStatus.Committed;
        }

        /// <summary>
        /// Revit discards every change made since Start. This stub only closes the transaction, so
        /// elements added, deleted or changed inside it stay as they are.
        /// </summary>
        public TransactionStatus RollBack()
        {
            document.IsModifiable = false;
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class ElementMulticategoryFilter
    {
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { Categories = categories; }
        internal ICollection<BuiltInCategory> Categories { get; }
    }

    public class FilteredElementCollector
    {
        private IEnumerable<Element> elements;
        public FilteredElementCollector(Document document) { elements = document.Elements; }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementMulticategoryFilter filter)
        {
            elements = elements.Where(e => e.Category != null && filter.Categories.Contains((BuiltInCategory)e.Category.Id.IntegerValue));
            return this;
        }
        public IList<Element> ToElements() => elements.ToList();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosedEventArgs : EventArgs { }
    public class DocumentOpenedEventArgs : EventArgs { }
    public class ApplicationInitializedEventArgs : EventArgs { }
}
