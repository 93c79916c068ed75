/*
 * Immutable record summarising a bank import's row counts and error messages.
 */
namespace PridaNor.Application.DTOs;

public record BankImportResultDto(
    int TotalRows,
    int ImportedCount,
    int SkippedCount,
    IReadOnlyList<string> Errors);
