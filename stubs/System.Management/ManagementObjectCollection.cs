// Stand-in for System.Management.ManagementObjectCollection: the Hyper-V host stand-in returns
// query results and related objects in this collection.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The objects a query or an association walk returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items)
        {
            this.items = items.ToList();
        }

        /// <summary>
        /// Gets the number of objects.
        /// </summary>
        public int Count
        {
            get { return this.items.Count; }
        }

        /// <summary>
        /// Gets an enumerator over the objects.
        /// </summary>
        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(this.items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Enumerates the objects of a collection.
        /// </summary>
        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            /// <summary>
            /// Gets the current object.
            /// </summary>
            public ManagementBaseObject Current
            {
                get { return this.items[this.index]; }
            }

            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            public bool MoveNext()
            {
                return ++this.index < this.items.Count;
            }

            public void Reset()
            {
                this.index = -1;
            }

            public void Dispose()
            {
            }
        }
    }
}
