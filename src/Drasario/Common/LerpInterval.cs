/*
 * Maps fval from the source interval to the destination interval, clamped at both ends; a reversed
 * source (min_src above max_src) flips the clamp tests. For example, Lerp(5, 0, 10, 100, 200)
 * gives 150.
 */
namespace Drasario.Common {
    public static class LerpInterval {
        public static float Lerp(float fval, float min_src, float max_src, float min_dst, float max_dst) {
            if (min_src < max_src) {
                if (fval <= min_src)
                    return min_dst;
                if (fval >= max_src)
                    return max_dst;
            }
            else {
                if (fval >= min_src)
                    return min_dst;
                if (fval <= max_src)
                    return max_dst;
            }
            if (max_dst == min_dst || max_src == min_src)
                return max_dst;
            return (fval - min_src) * (max_dst - min_dst) / (max_src - min_src) + min_dst;
        }
    }
} //end of namespace Drasario.Common
