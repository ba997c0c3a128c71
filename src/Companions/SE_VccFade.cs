/*
 * A status effect that only counts how many of its instances are running, in the static Active.
 * Setup adds one, and Stop removes one without going below zero.
 */
using UnityEngine;

namespace VCC.Companions
{
    public class SE_VccFade : StatusEffect
    {
        /// <summary>
        /// Hash of the same string as Id.
        /// </summary>
        public static readonly int Hash = "SE_VCC_Fade".GetStableHashCode();
        public const string Id = "SE_VCC_Fade";

        // How many fades are currently running.
        public static int Active;

        public override void Setup(Character character)
        {
            base.Setup(character);
            Active++;
        }

        public override void Stop()
        {
            base.Stop();
            Active = Mathf.Max(0, Active - 1);
        }
    }
}
