namespace PridaNor.Application.DTOs;

// ── Fiscal Year / Period ─────────────────────────────────────

public record FiscalYearDto(
    int Id,
    string Name,
    DateTime StartDate,
    DateTime EndDate,
    bool IsCurrent,
    bool IsClosed,
    IReadOnlyList<FiscalPeriodDto>? Periods = null);
