/*
 * Selects what live coding does on each tick; Off, the zero value, disables it.
 */
namespace Calrirel.Service;

public enum LiveMode
{
    Off = 0,
    Today = 1,
    Jobs = 2,
}
