namespace PridaNor.Domain.Enums;

/// <summary>
/// Posted must stay 1: budget actuals compare the stored number.
/// </summary>
public enum JournalEntryStatus
{
    Draft = 0,
    Posted = 1,
    Voided = 2,
    Reversed = 3
}
