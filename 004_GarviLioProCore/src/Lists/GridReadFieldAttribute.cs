/*
 * Marks a property with the grid field it maps to and an optional label resource prefix.
 */
namespace GarviLio.Pro.Core.Lists;

[AttributeUsage(AttributeTargets.Property)]
public sealed class GridReadFieldAttribute(string field, string? labelResourcePrefix = null) : Attribute
{
    public string Field { get; } = field;
    public string? LabelResourcePrefix { get; } = labelResourcePrefix;
}
