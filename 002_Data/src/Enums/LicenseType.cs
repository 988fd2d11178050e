/*
 * License scopes, with Forbidden at -1, below the default None.
 */
namespace Data.Enums;

public enum LicenseType
{
    Forbidden = -1,
    None = 0,
    All = 1,
    OnlyAutoRepo = 2,
    OnlyServer = 3
}
