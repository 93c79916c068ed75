/*
 * Supplies the current UTC time and today's date through an interface.
 */
namespace PridaNor.Application.Common.Interfaces;

public interface IDateTimeProvider
{
    DateTime UtcNow { get; }
    DateTime Today { get; }
}
