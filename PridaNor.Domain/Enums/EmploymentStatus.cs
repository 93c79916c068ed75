/*
 * Employment state of an employee, stored as its integer value.
 */
namespace PridaNor.Domain.Enums;

public enum EmploymentStatus
{
    Active = 0,
    OnLeave = 1,
    Terminated = 2
}
