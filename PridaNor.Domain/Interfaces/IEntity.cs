/*
 * Contract for any type that has a settable integer Id key.
 */
namespace PridaNor.Domain.Interfaces;

public interface IEntity
{
    int Id { get; set; }
}
