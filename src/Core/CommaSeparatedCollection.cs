using System;

namespace Britevex.Core
{
    /// <summary>
    /// The parts of a text separated by one character; an empty or null text has no parts.
    /// </summary>
    public class CommaSeparatedCollection
    {
        private readonly string[] items;

        public CommaSeparatedCollection(string text, char separator)
        {
            items = string.IsNullOrEmpty(text) ? new string[0] : text.Split(separator);
        }

        public int Count
        {
            get { return items.Length; }
        }

        public string this[int index]
        {
            get { return items[index]; }
        }
    }
}
