namespace RalsaRo.Text
{
    /// <summary>
    /// Delimiter and Quote live in slots of SpecialChars, so changing either also changes which
    /// characters force a value into quotes; CR and LF always do.
    /// </summary>
    public abstract class CsvFileCommon
    {
        // Special character indexes in the special chars array
        private const int DelimiterIndex = 0;
        /// <summary>
        /// These indexes must match the positions in the SpecialChars initializer below.
        /// </summary>
        private const int QuoteIndex = 1;

        /// <summary>
        /// Character used as a separator. Default: ','.
        /// </summary>
        public char Delimiter
        {
            get
            {
                return SpecialChars[DelimiterIndex];
            }
            set
            {
                SpecialChars[DelimiterIndex] = value;
            }
        }

        /// <summary>
        /// Character used as a text delimiter.
        /// This character surrounds the values in the text file. If it
        /// occurs in a text value, it must be double quoted, i.e. preceded by
        /// another quote character. Default: '"'.
        /// </summary>
        public char Quote
        {
            get
            {
                return SpecialChars[QuoteIndex];
            }
            set
            {
                SpecialChars[QuoteIndex] = value;
            }
        }

        /// <summary>
        /// Characters that require a value to be surrounded by quote characters
        /// </summary>
        protected char[] SpecialChars = { ',', '"', '\r', '\n'};
    }
}
