using System.Text;

namespace Britevex.Core
{
    public static class BarcodeRecognizerEngine
    {
        /// <summary>
        /// Group separator between the fields of a tobacco mark code.
        /// </summary>
        private const char GroupSeparator = '\u001D';

        /// <summary>
        /// The mark code without its group separators; with allControlChars every other control
        /// character a scanner may put between the fields goes too.
        /// </summary>
        public static string TobaccoMarkWithoutSeparators(string markCode, bool allControlChars)
        {
            StringBuilder result = new StringBuilder(markCode.Length);
            foreach (char c in markCode)
            {
                if (c == GroupSeparator || (allControlChars && char.IsControl(c)))
                    continue;
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
