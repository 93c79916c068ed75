/*
 * Immutable record holding one budget amount for an account in a fiscal-year period.
 */
namespace PridaNor.Application.DTOs;

public record BudgetDto(
    int Id,
    int FiscalYearId,
    int AccountId,
    string AccountName,
    int Period,
    decimal Amount);
