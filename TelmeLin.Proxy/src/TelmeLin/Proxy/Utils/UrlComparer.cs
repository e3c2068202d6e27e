/*
 * Compares URLs as equal when they differ only by one trailing '&'. Any other type falls back to
 * its own Equals, and GetHashCode normalizes strings the same way, so the class works as a
 * dictionary key comparer.
 */
using System;
using System.Collections.Generic;

namespace TelmeLin.Proxy.Utils
{
    class UrlComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            // Exactly one null means unequal, and two nulls end up equal.
            if ((x != null && y == null) || (y != null && x == null))
                return false;
            
            if (typeof(T) == typeof(string))
            {
                return RemoveInvalidCharacters(x as string).Equals(RemoveInvalidCharacters(y as string));
            }
            else 
            {
                if (x != null)
                    return x.Equals(y);

                if (y != null)
                    return false; 
            }

            return true;
        }

        /// <summary>
        /// Removes only one '&amp;', so "a&amp;&amp;" becomes "a&amp;", and null or empty input is
        /// returned unchanged.
        /// </summary>
        public static string RemoveInvalidCharacters(string url)
        {
            if (!string.IsNullOrEmpty(url) && url.EndsWith("&"))
                return url.Substring(0, url.Length - 1);
            return url;
        }

        public int GetHashCode(T obj)
        {
            // "v?id=1&" and "v?id=1" hash alike, which Equals needs inside a dictionary.
            if (typeof(T) == typeof(string) && obj != null)
                return RemoveInvalidCharacters(obj as string).GetHashCode();
            return obj.GetHashCode();
        }
    }
}
