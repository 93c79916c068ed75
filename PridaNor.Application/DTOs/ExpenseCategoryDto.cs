/*
 * Immutable record that carries an expense category and an optional linked account.
 */
namespace PridaNor.Application.DTOs;

public record ExpenseCategoryDto(
    int Id,
    string Name,
    int? AccountId,
    string? AccountName,
    string? Description,
    bool IsActive);
