/*
 * Immutable records carrying contact data, one full form and one shorter form for lists.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record ContactDto(
    int Id,
    string Name,
    ContactType ContactType,
    string? Email,
    string? Phone,
    string? Address,
    string? TaxIdNumber,
    int PaymentTermsDays,
    bool IsActive
);

/// <summary>
/// Leaves out address, tax ID and payment terms.
/// </summary>
public record ContactListDto(
    int Id,
    string Name,
    ContactType ContactType,
    string? Email,
    string? Phone,
    bool IsActive
);
