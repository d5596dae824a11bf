namespace GarviLio.Pro.Core.Products;

/// <summary>Which property of a product a label prints.</summary>
public enum LabelElementKind { Price, Name, Barcode, Code }
