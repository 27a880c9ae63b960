using UnityEngine;

namespace SelviNia.Utilities
{
    public static class Helper
    {
        /// <summary>
        /// Draws from Unity's generator, so the seed given to Random.InitState decides every draw.
        /// </summary>
        public static int RandomRange(int minInclusive, int maxExclusive)
        {
            return Random.Range(minInclusive, maxExclusive);
        }
    }
}
