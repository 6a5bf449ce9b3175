// Stand-in for the modding library's AssetUtils.LoadImage: reads a PNG's header (signature and IHDR
// size) and sizes the texture to it; the pixels are not decoded (nothing is drawn).
using System;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (!texture || data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            return texture.Reinitialize(width, height);
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
