/*
 * Serves the system clock's current UTC time and local date through an interface.
 */
using PridaNor.Application.Common.Interfaces;

namespace PridaNor.Infrastructure.Services;

public class DateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTime Today => DateTime.Today;
}
