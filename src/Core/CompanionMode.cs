/*
 * Enumerates companion behavior modes: Defend, Stay, Passive and Attack.
 */
namespace VCC.Core
{
    public enum CompanionMode
    {
        Defend, Stay, Passive, Attack
    }
}
