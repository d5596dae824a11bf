/*
 * Immutable record holding a box's position and size as four doubles.
 */
namespace GarviLio.Pro.Core.Products;

public sealed record LabelBox(double XMm, double YMm, double WMm, double HMm);
