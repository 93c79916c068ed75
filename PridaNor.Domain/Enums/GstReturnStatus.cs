/*
 * Lifecycle state of a GST return, saved as its number.
 */
namespace PridaNor.Domain.Enums;

public enum GstReturnStatus
{
    Draft = 0,
    Filed = 1,
    Submitted = 2,
    Approved = 3
}
