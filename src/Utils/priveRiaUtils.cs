using System;
using System.Collections.Generic;

namespace priveRia.Utils
{
    public static class priveRiaUtils
    {
        /// <summary>
        /// Cuts text into pieces of chunkSize characters. The last piece holds the rest and may be
        /// shorter; empty text gives no piece.
        /// </summary>
        public static List<string> SplitStringIntoChunks(string text, int chunkSize)
        {
            List<string> chunks = new List<string>();
            for (int i = 0; i < text.Length; i += chunkSize)
            {
                chunks.Add(text.Substring(i, Math.Min(chunkSize, text.Length - i)));
            }
            return chunks;
        }
    }
}
