/*
 * Immutable record of one invoice line: account, quantity, unit price, amount, optional tax code,
 * tax and GST type.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record InvoiceLineDto(
    int Id,
    int AccountId,
    string AccountName,
    string? Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    int? TaxCodeId,
    decimal TaxAmount,
    GstType GstType
);
