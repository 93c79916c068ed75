/*
 * Immutable record holding one expense's values, with its category given by name and a description
 * that may be null.
 */
using PridaNor.Domain.Enums;

namespace PridaNor.Application.DTOs;

public record ExpenseListDto(int Id, string CategoryName, DateTime Date, string? Description, decimal Amount, PaymentMethod PaymentMethod);
