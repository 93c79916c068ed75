/*
 * GST treatment of a line or tax code, saved as an integer.
 */
namespace PridaNor.Domain.Enums;

public enum GstType
{
    StandardRated = 0,
    ZeroRated = 1,
    Exempt = 2,
    OutOfScope = 3,
    NonResident = 4
}
