/*
 * Immutable record of a company's name, registration, contact details and active flag.
 */
namespace PridaNor.Application.DTOs;

public record CompanyDto(
    int Id,
    string Name,
    string? Uen,
    string? Address,
    string? ContactEmail,
    string? ContactPhone,
    bool IsActive);
