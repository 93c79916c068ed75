/*
 * Formats document numbers as a type prefix, a dash and a six-digit zero-padded sequence: Bill 42
 * gives BILL-000042.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Shared.Helpers;

public static class InvoiceNumberGenerator
{
    public static string Generate(InvoiceType type, int sequence)
    {
        var prefix = type switch
        {
            InvoiceType.Invoice => "INV",
            InvoiceType.Bill => "BILL",
            _ => "DOC"
        };
        return $"{prefix}-{sequence:D6}";
    }
}
