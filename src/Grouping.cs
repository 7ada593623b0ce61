using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace VsGoToMarket
{
    /// <summary>
    /// Generic grouping implementation for IGrouping interface
    /// </summary>
    /// <typeparam name="TKey">Key type</typeparam>
    /// <typeparam name="TElement">Element type</typeparam>
    internal class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        /// <summary>
        /// Elements are kept as given, not copied, so a lazy sequence runs again on every
        /// enumeration and later changes to a list show through.
        /// </summary>
        private readonly IEnumerable<TElement> _elements;

        /// <summary>
        /// Initializes a new grouping with the specified key and elements
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="elements">The elements belonging to this group</param>
        public Grouping(TKey key, IEnumerable<TElement> elements)
        {
            Key = key;
            // A null sequence becomes an empty group, so enumerating it never throws.
            _elements = elements ?? Enumerable.Empty<TElement>();
        }

        /// <inheritdoc/>
        public TKey Key { get; }

        /// <inheritdoc/>
        public IEnumerator<TElement> GetEnumerator() => _elements.GetEnumerator();

        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
