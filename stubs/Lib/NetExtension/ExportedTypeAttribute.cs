// Stand-in for the maker's Lib.NetExtension: only the members that this product calls.
namespace Lib.NetExtension.Attributes.Code;

/// <summary>Marks a type that is used from outside its assembly.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct)]
public sealed class ExportedTypeAttribute : Attribute
{
}
