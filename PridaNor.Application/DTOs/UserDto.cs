/*
 * Carries a user's fields for other layers, with Role as text and without the PIN hash.
 */
namespace PridaNor.Application.DTOs;

public record UserDto(
    int Id,
    string Email,
    string PhoneNumber,
    string FullName,
    string Role,
    bool IsActive,
    DateTime? LastLoginAt);
