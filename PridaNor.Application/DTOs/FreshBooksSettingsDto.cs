/*
 * Record of integration credentials and tokens; each may be null, and IsConnected is stored as its
 * own flag.
 */
namespace PridaNor.Application.DTOs;

public record FreshBooksSettingsDto(
    string? ClientId,
    string? ClientSecret,
    string? AccessToken,
    string? RefreshToken,
    string? AccountId,
    string? BusinessId,
    bool IsConnected);
