namespace Tekla2019.Upload
{
    public static class Constants
    {
        /// <summary>
        /// ASCII unit separator control character, decimal 31.
        /// </summary>
        public const int UNIT_SEPARATOR = 0x1F;
    }
}
