/*
 * Declares tax code listing, creation and update, and GST work: a summary for a period, preparing
 * a GST return for a period, and submitting a prepared return by its id.
 */
using PridaNor.Application.Common.Models;
using PridaNor.Application.DTOs;

namespace PridaNor.Application.Services;

public interface ITaxService
{
    Task<IReadOnlyList<TaxCodeDto>> GetTaxCodesAsync(CancellationToken ct = default);
    Task<Result<TaxCodeDto>> CreateTaxCodeAsync(TaxCodeDto dto, CancellationToken ct = default);
    Task<Result<TaxCodeDto>> UpdateTaxCodeAsync(TaxCodeDto dto, CancellationToken ct = default);
    Task<GstSummaryDto> GetGstSummaryAsync(DateTime periodStart, DateTime periodEnd, CancellationToken ct = default);
    /// <summary>
    /// Unlike the summary above, preparation returns its GstReturnDto inside a Result.
    /// </summary>
    Task<Result<GstReturnDto>> PrepareGstReturnAsync(DateTime periodStart, DateTime periodEnd, CancellationToken ct = default);
    Task<Result> SubmitGstReturnAsync(int gstReturnId, CancellationToken ct = default);
}
