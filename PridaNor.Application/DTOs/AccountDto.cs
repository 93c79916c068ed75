/*
 * Carries one account's fields and balance; Children, null unless supplied, nests AccountDto
 * records to form an account tree.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record AccountDto(
    int Id,
    string Code,
    string Name,
    AccountType AccountType,
    AccountSubType AccountSubType,
    int? ParentAccountId,
    string? Description,
    bool IsSystemAccount,
    bool IsActive,
    decimal Balance,
    IReadOnlyList<AccountDto>? Children = null);
