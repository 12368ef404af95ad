/// <summary>
/// Lets a type provide a path string through the read-only EditorIconPath property.
/// </summary>
public interface IFHierarchyIcon
{
    string EditorIconPath { get; }
}
