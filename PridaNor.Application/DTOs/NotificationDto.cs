/*
 * Immutable notification record with an optional DueDate and an IsRead flag.
 */
namespace PridaNor.Application.DTOs;

public record NotificationDto(int Id, string Title, string Message, string Category, DateTime? DueDate, bool IsRead);
