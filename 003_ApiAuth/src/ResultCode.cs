/*
 * Five status codes with fixed values; Pending, being zero, is the enum's default value.
 */
namespace Api.Auth;

public enum ResultCode
{
    Pending = 0,
    Active = 1,
    Blocked = 2,
    Banned = 3,
    Expired = 4
}
