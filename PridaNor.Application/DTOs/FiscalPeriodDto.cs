/*
 * Immutable record holding a fiscal period's number, date range and status; the closing time and
 * closer default to null.
 */
namespace PridaNor.Application.DTOs;

using PridaNor.Domain.Enums;

public record FiscalPeriodDto(
    int Id,
    int FiscalYearId,
    string Name,
    int PeriodNumber,
    DateTime StartDate,
    DateTime EndDate,
    FiscalPeriodStatus Status,
    DateTime? ClosedAt = null,
    int? ClosedBy = null);
