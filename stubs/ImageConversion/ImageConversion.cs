// Stand-in for the engine's UnityEngine.ImageConversion (UnityEngine.ImageConversionModule), written from this project's callers.
namespace UnityEngine
{
    /// <summary>Loading pictures into textures; pixels aren't decoded, only the size is read.</summary>
    public static class ImageConversion
    {
        /// <summary>A PNG's width and height from its header go into the texture; false for bytes that aren't a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++)
            {
                if (data[i] != sig[i]) return false;
            }
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
}
