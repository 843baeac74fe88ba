/*
 * Three sectors with no explicit values, so Civil is zero.
 */
namespace Obrovex.Core.Profile
{
    public enum Sector
    {
        Civil,
        Military,
        Health
    }
}
