/*
 * Enumerates the four stats: health, attack, armor and speed.
 */
namespace VCC.Core
{
    public enum Stat
    {
        Health, Attack, Armor, Speed
    }
}
