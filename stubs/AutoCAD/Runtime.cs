// Plain stand-in for the CAD host's runtime: plug-in entry, command attribute, errors, classes, progress.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum CommandFlags { Modal = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>
    /// Names match the host's, but values other than OK are numbered here only by their order, so
    /// an ErrorStatus cast to int will not agree with the host's number.
    /// </summary>
    public enum ErrorStatus { OK, OnLockedLayer, NotOpenForWrite, KeyNotFound, InvalidInput, NotImplementedYet, NullObjectId, WasErased }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Run-time class of a host object: follows .NET type assignability.</summary>
    public sealed class RXClass
    {
        internal RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
    }

    public class RXObject
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    /// <summary>The host's progress bar; here it shows nothing.</summary>
    public sealed class ProgressMeter
    {
        public void SetLimit(int max) { }
        public void Start(string text) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}
