/*
 * Draft, posted, voided or reversed state of a journal entry.
 */
namespace PridaNor.Domain.Enums;

public enum JournalEntryStatus
{
    Draft = 0,
    Posted = 1,
    Voided = 2,
    Reversed = 3
}
