/*
 * Immutable payment record whose invoice and bank account links are nullable, so either may be
 * absent.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record PaymentDto(
    int Id, int? InvoiceId, DateTime PaymentDate, decimal Amount,
    PaymentMethod PaymentMethod, string? Reference, int? BankAccountId, string? Notes,
    PaymentStatus Status);
