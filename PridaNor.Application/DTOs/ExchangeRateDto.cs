/*
 * Immutable record holding one currency conversion rate and its timestamp.
 */
namespace PridaNor.Application.DTOs;

public record ExchangeRateDto(
    string SourceCurrency,
    string TargetCurrency,
    decimal Rate,
    DateTime Timestamp);
