/*
 * Licence tiers with explicit values, Free = 0 through Business = 3.
 */
namespace WelraLin.Services;

public enum LicenseTier
{
    Free        = 0,
    Standard    = 1,
    Pro         = 2,
    Business    = 3
}
