/*
 * Role of a user; Business is 0, so it is the default.
 */
namespace PridaNor.Domain.Enums;

public enum UserRole
{
    Business = 0,
    Admin = 1
}
