/*
 * Describes a bank account tied by AccountId to an account, with its currency and current balance.
 */
namespace PridaNor.Application.DTOs;

public record BankAccountDto(
    int Id,
    int AccountId,
    string AccountName,
    string BankName,
    string AccountNumber,
    string BankAccountName,
    string Currency,
    decimal CurrentBalance,
    bool IsActive);
