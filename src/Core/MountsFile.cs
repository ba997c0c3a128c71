/*
 * Deserialization target for mounts.json, holding a saddle base name, saddle definitions, and
 * mount definitions keyed by string.
 */
using System.Collections.Generic;

namespace VCC.Core
{
    /// <summary>
    /// Rideable saddles — <c>mounts.json</c>.
    /// </summary>
    public class MountsFile
    {
        public string saddleBase = "SaddleLox";
        public List<SaddleDef> saddles = new List<SaddleDef>();

        public Dictionary<string, MountDef> mounts = new Dictionary<string, MountDef>();
    }
}
