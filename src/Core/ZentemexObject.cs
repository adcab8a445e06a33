/*
 * Value-type identifier made of an object type and an id, compared ordinally so it can serve as a
 * dictionary key. A null field reads as "", so a default instance equals one built from two empty
 * strings.
 */
using System;

namespace Britevex.Core
{
    /// <summary>
    /// The identifier of a database object: its two-letter type and its id.
    /// </summary>
    public struct ZentemexObject : IEquatable<ZentemexObject>
    {
        private readonly string objectType;
        private readonly string objectId;

        public ZentemexObject(string objectType, string objectId)
        {
            this.objectType = objectType;
            this.objectId = objectId;
        }

        public string ObjectType
        {
            // Normalizing here makes Equals, GetHashCode and FullName agree for null and "" alike.
            get { return objectType ?? string.Empty; }
        }

        public string ObjectId
        {
            get { return objectId ?? string.Empty; }
        }

        public string FullName
        {
            // E.g. type "DC" and id "15" give "DC 15".
            get { return ObjectType + " " + ObjectId; }
        }

        public override string ToString()
        {
            return FullName;
        }

        public bool Equals(ZentemexObject other)
        {
            // The comparison is ordinal and case-sensitive, so ids "a" and "A" are different
            // objects.
            return string.Equals(ObjectType, other.ObjectType, StringComparison.Ordinal)
                && string.Equals(ObjectId, other.ObjectId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ZentemexObject && Equals((ZentemexObject)obj);
        }

        public override int GetHashCode()
        {
            // The hash is built from the same normalized strings as Equals, so equal values always
            // hash alike.
            return StringComparer.Ordinal.GetHashCode(ObjectType) * 31 + StringComparer.Ordinal.GetHashCode(ObjectId);
        }

        public static bool operator ==(ZentemexObject left, ZentemexObject right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ZentemexObject left, ZentemexObject right)
        {
            return !left.Equals(right);
        }
    }
}
