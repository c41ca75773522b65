// Plain stand-in for the CAD host's application, documents and command line. Prompts and modal
// windows are reached only from the WPF dialog, which can't open here: they answer Cancel.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new() { ["COLORTHEME"] = (short)1 };

        public static DocumentCollection DocumentManager { get; } = new();

        /// <summary>
        /// Only COLORTHEME is known here, and any other name throws. AutoCAD returns the value of
        /// every existing system variable.
        /// </summary>
        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name.ToUpperInvariant(), out var v) ? v : throw new Exception(ErrorStatus.InvalidInput, name);

        /// <summary>
        /// Never shows the window and returns false. AutoCAD shows it modally and returns its
        /// DialogResult.
        /// </summary>
        public static bool? ShowModalWindow(System.Windows.Window window) => false;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object Preferences { get; } = new HostPreferences();
    }

    public sealed class HostPreferences
    {
        public HostFilePreferences Files { get; } = new();
    }

    /// <summary>The host's template folder comes from the environment variable CIVIL_TEMPLATE_DIR.</summary>
    public sealed class HostFilePreferences
    {
        public string TemplateDwgPath => Environment.GetEnvironmentVariable("CIVIL_TEMPLATE_DIR") ?? "";
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new();
        public Document MdiActiveDocument { get; private set; }

        /// <summary>Reads the drawing file and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            // forReadOnly is ignored here, while AutoCAD honours it.
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
            var doc = new Document(db, Path.GetFullPath(fileName));
            _docs.Add(doc);
            return MdiActiveDocument = doc;
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);

        public IEnumerator GetEnumerator() => _docs.GetEnumerator();
    }

    public sealed class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; }
        public Database Database { get; }
        public Editor Editor { get; } = new();
        public string Name { get; }

        /// <summary>The stand-in runs no commands from a string: it echoes it to the command line.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Editor.WriteMessage("\nКоманда: " + command.Trim());
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Error }

    public sealed class Editor
    {
        /// <summary>The host's command line is standard output.</summary>
        public void WriteMessage(string message) => Console.Out.Write(message);
        /// <summary>
        /// Always reports no selection, while AutoCAD returns the objects already selected when
        /// there are some.
        /// </summary>
        public PromptSelectionResult SelectImplied() => new() { Status = PromptStatus.None };
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter) => new() { Status = PromptStatus.Cancel };
        public PromptPointResult GetPoint(PromptPointOptions options) => new() { Status = PromptStatus.Cancel };
        /// <summary>
        /// Always the identity here, where AutoCAD gives the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;
        public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new();
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => _ids;
    }

    public sealed class PromptSelectionResult
    {
        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; internal set; }
    }

    public sealed class PromptPointResult
    {
        public PromptStatus Status { get; internal set; }
        public Point3d Value { get; internal set; }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message) { }
        public bool AllowNone { get; set; }
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] filter) { }
    }
}
