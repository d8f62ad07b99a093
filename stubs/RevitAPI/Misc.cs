// Stand-in for Revit's RevitAPI.dll: attributes, exceptions and the application object, written for DalriVio.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException(string message) : Exception(message);
    public class OperationCanceledException(string message = "The user aborted the pick operation.") : ApplicationException(message);
    public class InvalidOperationException(string message) : ApplicationException(message);
    public class ArgumentException(string message) : ApplicationException(message);
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Settable and fixed at 2025 in this stub, whereas Revit's VersionNumber is read-only and
        /// reports the running release.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public double VertexTolerance => 0.0005233832795;
        public double AngleTolerance => 0.0001745329252;
    }
}
