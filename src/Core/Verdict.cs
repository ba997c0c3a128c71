/*
 * Grades hit effectiveness, declared from no effect up to super effective.
 */
namespace VCC.Core
{
    public enum Verdict
    {
        NoEffect, NotVeryEffective, Resisted, Normal, Effective, SuperEffective
    }
}
