/*
 * Updater kinds; None is zero, so it is the default value.
 */
namespace Data.Enums;

public enum UpdaterType
{
    None = 0,
    AutoRepo = 1,
    Server = 2
}
