/*
 * Holds a user's identity and role; company fields are nullable when absent.
 */
namespace PridaNor.Application.DTOs;

public record AuthResultDto(
    int UserId,
    string Email,
    string FullName,
    string Role,
    int? CompanyId,
    string? CompanyName);
