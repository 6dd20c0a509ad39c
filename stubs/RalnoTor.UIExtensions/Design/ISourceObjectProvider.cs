// Stands in for RalnoTor.UIExtensions.Design.ISourceObjectProvider of the vendor's UI library.
namespace RalnoTor.UIExtensions.Design
{
    /// <summary>
    /// Implemented by a property descriptor that carries the object its value came from, so an
    /// editor can reach that object.
    /// </summary>
    public interface ISourceObjectProvider
    {
        /// <summary>
        /// The object the property's value came from.
        /// </summary>
        object SourceObject { get; }
    }
}
