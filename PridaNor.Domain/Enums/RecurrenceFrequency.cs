/*
 * How often a recurring transaction repeats, stored as its integer.
 */
namespace PridaNor.Domain.Enums;

public enum RecurrenceFrequency
{
    Daily = 0,
    Weekly = 1,
    Monthly = 2,
    Quarterly = 3,
    Yearly = 4
}
