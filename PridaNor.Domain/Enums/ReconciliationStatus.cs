namespace PridaNor.Domain.Enums;

/// <summary>
/// Names are compared as strings by the pages.
/// </summary>
public enum ReconciliationStatus
{
    Unreconciled = 0,
    Matched = 1,
    Reconciled = 2
}
