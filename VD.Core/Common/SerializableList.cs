using System.Collections.Generic;

namespace VD.Core.Common
{
    /// <summary>
    /// A list that is kept in the program's files.
    /// </summary>
    public class SerializableList<T> : List<T>
    {
        public SerializableList()
        {
        }

        public SerializableList(IEnumerable<T> items)
            : base(items)
        {
        }
    }
}
