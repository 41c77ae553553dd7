/*
 * Float π constants and a modulo shifted into the divisor's range: PositiveModulo(-1, 4) is 3.
 */
namespace Drasario.Common {
    public static class MathHelper {
        public const float Pi = 3.14159265f;
        public const float HalfPi = Pi * 0.5f;
        public const float TwoPi = Pi * 2f;

        public static int PositiveModulo(int dividend, int divisor) {
            return (dividend % divisor + divisor) % divisor;
        }
    }
}
