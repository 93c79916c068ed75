/*
 * Immutable record holding dashboard money totals and counts of overdue invoices and pending
 * expenses.
 */
namespace PridaNor.Application.DTOs;

public record DashboardSummaryDto(
    decimal TotalRevenue,
    decimal TotalExpenses,
    decimal NetProfit,
    decimal CashBalance,
    decimal AccountsReceivable,
    decimal AccountsPayable,
    int OverdueInvoices,
    int PendingExpenses
);
