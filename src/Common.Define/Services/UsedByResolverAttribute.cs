namespace Common.Define.Services;

/// <summary>Marks a constructor that the resolver calls.</summary>
[AttributeUsage(AttributeTargets.Constructor)]
public sealed class UsedByResolverAttribute : Attribute
{
}
