/*
 * Enumerates the seven battle action kinds, from Move through Wait.
 */
namespace VCC.Core
{
    public enum ActionKind
    {
        Move, Switch, Salve, Revive, Orb, Run, Wait
    }
}
