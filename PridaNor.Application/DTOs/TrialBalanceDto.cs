namespace PridaNor.Application.DTOs;

/// <summary>Trial Balance report DTO.</summary>
public record TrialBalanceDto(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<TrialBalanceLineDto> Lines,
    decimal TotalDebits,
    decimal TotalCredits);
