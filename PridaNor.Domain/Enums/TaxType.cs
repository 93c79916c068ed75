/*
 * Whether a tax code applies to sales, purchases or both.
 */
namespace PridaNor.Domain.Enums;

public enum TaxType
{
    Sales = 0,
    Purchase = 1,
    Both = 2
}
