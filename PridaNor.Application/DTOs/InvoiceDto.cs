/*
 * Immutable invoice record carrying its contact, dates, status, totals and amount paid; Lines
 * defaults to null when omitted.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record InvoiceDto(
    int Id,
    string InvoiceNumber,
    InvoiceType InvoiceType,
    int ContactId,
    string ContactName,
    DateTime IssueDate,
    DateTime DueDate,
    InvoiceStatus Status,
    decimal SubTotal,
    decimal TaxTotal,
    decimal Total,
    decimal AmountPaid,
    string? Notes,
    IReadOnlyList<InvoiceLineDto>? Lines = null
);
