/*
 * Declares invoice listing, optionally filtered by InvoiceType, reading, creating and updating
 * invoices, sending and voiding by id, recording a payment against an invoice, and an overdue
 * list.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;
using PridaNor.Domain.Enums;

namespace PridaNor.Application.Services;

public interface IInvoiceService
{
    Task<IReadOnlyList<InvoiceListDto>> GetInvoicesAsync(InvoiceType? type = null, CancellationToken ct = default);
    Task<InvoiceDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Result<InvoiceDto>> CreateInvoiceAsync(InvoiceDto dto, CancellationToken ct = default);
    Task<Result<InvoiceDto>> UpdateInvoiceAsync(InvoiceDto dto, CancellationToken ct = default);
    Task<Result> SendInvoiceAsync(int id, CancellationToken ct = default);
    Task<Result> VoidInvoiceAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The payment DTO is paired with the target invoice id given as its own argument.
    /// </summary>
    Task<Result> RecordPaymentAsync(int invoiceId, PaymentDto payment, CancellationToken ct = default);
    Task<IReadOnlyList<InvoiceListDto>> GetOverdueInvoicesAsync(CancellationToken ct = default);
}
