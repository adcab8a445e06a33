using System;
using System.Collections.Generic;
using System.Globalization;

namespace Britevex.Core
{
    public static class ServiceFunc
    {
        /// <summary>
        /// Calls the action for consecutive packs of at most packSize items; nothing for an empty
        /// collection.
        /// </summary>
        public static void PackAction(ICollection<string> items, int packSize, Action<ICollection<string>> action)
        {
            List<string> pack = new List<string>(Math.Min(items.Count, packSize));
            foreach (string item in items)
            {
                pack.Add(item);
                if (pack.Count == packSize)
                {
                    action(pack);
                    pack = new List<string>(packSize);
                }
            }
            if (pack.Count > 0)
                action(pack);
        }

        /// <summary>
        /// The value converted to the type, or the default when the value is null or DBNull.
        /// </summary>
        public static object AvoidNullDefault(object value, Type type, object defaultValue)
        {
            if (value == null || value == DBNull.Value)
                return defaultValue;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
