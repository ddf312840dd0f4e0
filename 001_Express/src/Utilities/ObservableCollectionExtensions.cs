/*
 * Adds an AddRange extension to ObservableCollection that calls Add once per item, so each item
 * raises its own collection-changed notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Express.Utilities
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // An empty sequence adds nothing, and items added before an exception during
            // enumeration remain in the collection.
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
