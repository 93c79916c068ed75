/*
 * Summary invoice record without contact id, notes, subtotal, tax total or line items.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record InvoiceListDto(
    int Id,
    string InvoiceNumber,
    InvoiceType InvoiceType,
    string ContactName,
    DateTime IssueDate,
    DateTime DueDate,
    InvoiceStatus Status,
    decimal Total,
    decimal AmountPaid
);
