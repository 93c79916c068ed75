/*
 * Open, closed or locked state of a fiscal period, stored as an integer.
 */
namespace PridaNor.Domain.Enums;

public enum FiscalPeriodStatus
{
    Open = 0,
    Closed = 1,
    Locked = 2
}
