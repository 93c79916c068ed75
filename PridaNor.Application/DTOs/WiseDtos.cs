namespace PridaNor.Application.DTOs;

/// <summary>Connection settings required by the Wise API client.</summary>
public record WiseSettingsDto(string ApiToken, string ProfileId, bool UseSandbox, bool IsConnected);

/// <summary>Represents a single currency balance held at Wise.</summary>
public record WiseBalanceDto(
    string Currency,
    decimal Amount,
    string AccountName,
    long WiseAccountId
);
