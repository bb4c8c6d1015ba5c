namespace Syvidor.Daltavia.Stubble.Lua.Renderer
{
    public static class MathHelper
    {
        /// <summary>
        /// Linear interpolation: amount 0 gives value1, 1 gives value2.
        /// </summary>
        public static float Lerp(float value1, float value2, float amount)
        {
            return value1 + (value2 - value1) * amount;
        }
    }
}
