using System.IO;
using UnityEngine;

namespace SCTCommon
{
    public static class PngLoader
    {
        /// <summary>Texture à la taille du PNG ; lève une exception si les octets ne sont pas un PNG.</summary>
        public static Texture2D LoadTexture(byte[] bytes)
        {
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                throw new InvalidDataException("PNG illisible");
            }
            return tex;
        }
    }
}
