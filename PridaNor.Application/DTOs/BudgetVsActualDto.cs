/*
 * Immutable record comparing one account's budgeted and actual amounts, with variance figures.
 */
namespace PridaNor.Application.DTOs;

public record BudgetVsActualDto(
    string AccountName,
    string AccountCode,
    decimal BudgetAmount,
    decimal ActualAmount,
    decimal Variance,
    decimal VariancePercent);
