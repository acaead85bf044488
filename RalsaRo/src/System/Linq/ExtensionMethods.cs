/*
 * Adds general-purpose LINQ and list helpers: in-place list reordering, wrapping one item as a
 * sequence, key-based membership filters, batching, shuffling and paging through a query. The key
 * filters WhereContains and WhereNotContains are built on a group join over in-memory sequences
 * and refuse IQueryable inputs. ToDiff runs these filters three times over materialised copies to
 * sort items into added, removed and overlapped. The IIf helpers pick one of two transformations
 * by a flag, keeping IQueryable and IEnumerable chains apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace System.Linq
{
    public static class ListExtension
    {
        public static void MoveItemAtIndexToFront<T>(this List<T> list, int index)
        {
            // Items before index each shift up one slot and keep their order; example [a, b, c, d]
            // with index 2 becomes [c, a, b, d].
            var item = list[index];

            for (int x = index; x > 0; x--)
            {
                list[x] = list[x - 1];
            }

            list[0] = item;
        }

        public static void Swap<T>(this List<T> list, int indexA, int indexB)
        {
            T tmp = list[indexA];
            list[indexA] = list[indexB];
            list[indexB] = tmp;
        }
    }

	/// <summary>
	/// Ex: 1.QYield(), 1.AYield()
    /// This is not very precise! DO NOT use in EF QUeries for instance!!
	/// </summary>
	public static class YieldExtension
	{
        public static IEnumerable<T> Yield<T>(this T item)
        {
            // Lazy iterator; the item is produced only when enumerated.
            yield return item;
        }
        public static IQueryable<T> QYield<T>(this T item)
        {
            return item.Yield().AsQueryable();
        }
        public static T[] AYield<T>(this T item)
        {
	        return new []{item};
        }
        public static List<T> LYield<T>(this T item)
        {
            return new List<T>(){ item };
        }

        public static IEnumerable<TOuter> WhereContains<TOuter, TInner, TKey>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, 
            Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector)
        {
            // The group join runs with in-memory delegates, so a queryable would be run locally.
            // This check throws at call time, before anything is enumerated.
            if (outer is IQueryable || inner is IQueryable) { throw new ArgumentException("method not meant for queryable"); }
	        
			// Each outer item appears once, in outer order, however many inner items share its
			// key; keys are compared with the key type's default equality.
			var result =
		        from outerItem in outer
		        join innerItem in inner on outerKeySelector(outerItem) equals innerKeySelector(innerItem) into joinedItems
		        where joinedItems.Any()
		        select outerItem;

	        return result;
        }

        public static IEnumerable<TOuter> WhereContains<TOuter, TInner>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TInner> outerKeySelector)
        {  
            return outer.WhereContains(inner, outerKeySelector, innerItem => innerItem);
        }

        public static IEnumerable<TOuter> WhereNotContains<TOuter, TInner, TKey>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector)
        {
	        if (outer is IQueryable || inner is IQueryable) { throw new ArgumentException("method not meant for queryable"); }

	        // Same join as WhereContains, but it keeps the outer items whose key has no match in
	        // inner.
	        var result =
		        from outerItem in outer
		        join innerItem in inner on outerKeySelector(outerItem) equals innerKeySelector(innerItem) into joinedItems
		        where !joinedItems.Any()
		        select outerItem;

	        return result;
        }

        /// <summary>
        /// Lazy, and each yielded bucket is a new list. Example 5 items with size 2 gives 2, 2, 1.
        /// A size of 0 never fills a bucket, so all items come out in one; a negative size throws
        /// when the first bucket is made.
        /// </summary>
        public static IEnumerable<IReadOnlyList<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
        {
            List<TSource> bucket = null;
            foreach (TSource item in source)
            {
                if (bucket == null)
                {
                    bucket = new List<TSource>(size);
                }

                bucket.Add(item);

                if (bucket.Count == size)
                {
                    yield return bucket;
                    bucket = null;
                }
            }

            if (bucket != null && bucket.Count > 0)
            {
                yield return bucket;
            }
        }



        public static Diff<T> ToDiff<T>(this IEnumerable<T> source, IEnumerable<T> target)
        {
            return source.ToDiff(target, (a) => a);
        }
        public static Diff<T> ToDiff<T, TKey>(this IEnumerable<T> source, IEnumerable<T> target, Func<T, TKey> keySelector)
        {
            return source.ToDiff(target, keySelector, keySelector);
        }

        public static Diff<T> ToDiff<T, TKey>(this IEnumerable<T> source, IEnumerable<T> target, Func<T, TKey> sourceKeySelector, Func<T, TKey> targetKeySelector)
        {
            // Inputs that are not already collections are copied once, because each of the three
            // filters below enumerates both sides.
            ICollection<T> sourceCollection = source as ICollection<T> ?? source.ToList();
            ICollection<T> targetCollection = target as ICollection<T> ?? target.ToList(); //Performance - pre populate to avoid multiple enumeration

            // Source is the old side and target the new. Example source [1, 2, 3], target [2, 3,
            // 4] gives Added [4], Removed [1] and Overlapped [2, 3], with overlapped items taken
            // from source.
            var overlapped = sourceCollection.WhereContains(targetCollection, sourceKeySelector, targetKeySelector).ToList();
            var added = targetCollection.WhereNotContains(sourceCollection, targetKeySelector, sourceKeySelector).ToList();
            var deleted = sourceCollection.WhereNotContains(targetCollection, sourceKeySelector, targetKeySelector).ToList();

            return new Diff<T>
            {
                Added = added,
                Removed = deleted,
                Overlapped = overlapped,
            };
        }

        public static IEnumerable<TOuter> WhereNotContains<TOuter, TInner>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TInner> outerKeySelector)
        {
            return outer.WhereNotContains(inner, outerKeySelector, innerItem => innerItem);
        }
        public static IEnumerable<TOuter> WhereNotContains<TOuter, TInner>(this IEnumerable<TOuter> outer, HashSet<TInner> inner, Func<TOuter, TInner> outerKeySelector)
        {
            // Uses the set's own Contains, so its comparer decides equality; the filter is lazy
            // and reads the set at enumeration time.
            return outer.Where(item => !inner.Contains(outerKeySelector.Invoke(item)));
        }
        public static IEnumerable<T> WhereNotContains<T>(this IEnumerable<T> outer, IEnumerable<T> inner)
        {
            return outer.WhereNotContains(inner, outerItem => outerItem, innerItem => innerItem);
        }
        public static IEnumerable<T> WhereNotContains<T>(this IEnumerable<T> outer, HashSet<T> inner)
        {
            return outer.Where(item => !inner.Contains(item));
        }
        /// <summary>
		/// Fisher-Yates shuffle: http://www.dofactory.com/Patterns/PatternIterator.aspx#_self3
		/// </summary>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
        {
            // A new Random is made on each call, so orders differ between calls; pass an rng to
            // repeat an order.
            return source.Shuffle(new Random());
        }
        /// <summary>
		/// Fisher-Yates shuffle: http://www.dofactory.com/Patterns/PatternIterator.aspx#_self3
		/// </summary>
        /// <param name="rng">Powers deterministic variant</param>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source, Random rng)
        {
            // The checks sit outside the iterator so they throw at the call, not at first
            // enumeration.
            if (source == null) throw new ArgumentNullException("source");
            if (rng == null) throw new ArgumentNullException("rng");

            return source.ShuffleIterator(rng);
        }

        private static IEnumerable<T> ShuffleIterator<T>(this IEnumerable<T> source, Random rng)
        {
            // The whole source is copied on the first MoveNext. Each step picks a random slot
            // among those not yet yielded, yields it, and moves the item at i into that slot so it
            // stays available. Every item is yielded once, and stopping early skips the remaining
            // picks.
            var buffer = source.ToList();
            for (int i = 0; i < buffer.Count; i++)
            {
                int j = rng.Next(i, buffer.Count);
                yield return buffer[j];

                buffer[j] = buffer[i];
            }
        }

	    /// <summary>
		/// Converts this instance to a HashSet
		/// </summary>
	    public static HashSet<T> ToHashSetBefore472<T>(this IEnumerable<T> source)
	    {
		    // Duplicates collapse under the default equality comparer.
		    return new HashSet<T>(source.ToList());
	    }

        public static List<T> BatchLoad<T>(this IQueryable<T> qObjects, int batchSize)
        {
            // Pages through the query with Skip and Take, one query per page, until a page comes
            // back shorter than batchSize. Example 250 rows with batch 100: pages of 100, 100, 50.
            // When the count is an exact multiple, a final empty page ends the loop; a batchSize
            // of 0 stops after the first, empty page.
            int skip = 0;
            List<T> all = new List<T>();

            List<T> batch;
            do
            {
                batch = qObjects.Skip(skip).Take(batchSize).ToList();
                skip= skip + batchSize;
                all.AddRange(batch);

            } while (batch.Any() && batch.Count >= batchSize );
            return all;
        }
    }

    /// <summary>
    /// Helper methods to decide between IQueryable and IEnumerable operation. 
    /// Useful when queries brach more than a couple of Conditional methods in a row.
    /// </summary>
    public static class IIfQueryableExtension
    {
        /// <summary>
        /// IIf(predicate, q=>q.Where(...), q=>q.OrderBy(...));
        /// </summary>
        public static IQueryable<U> IIf<T, U>(this IQueryable<T> outer, bool predicate, Func<IQueryable<T>, IQueryable<U>> evalTrue, Func<IQueryable<T>, IQueryable<U>> evalFalse)
        {
            return predicate ? evalTrue(outer) : evalFalse(outer);
        }

        /// <summary>
        /// query.IIf(isAll, q=>q.Where(predicate))
        /// </summary>
        public static IQueryable<T> IIf<T>(this IQueryable<T> outer, bool predicate, Func<IQueryable<T>, IQueryable<T>> evalTrue)
        {
            return predicate ? evalTrue(outer) : outer;
        }

        /// <summary>
        /// enumerable = enumerable.IIf(condition, q=>q.Where(predicate));
        /// </summary>
        public static IEnumerable<T> IIf<T>(this IEnumerable<T> outer, bool predicate, Func<IEnumerable<T>, IEnumerable<T>> evalTrue)
        {
            // The IQueryable overloads are chosen when the static type is IQueryable, so this
            // throws only for a queryable typed as IEnumerable, whose evalTrue would run in
            // memory.
            if (outer is IQueryable) { throw new Exception("Implicit enumeration"); }

            return predicate ? evalTrue(outer) : outer;
        }

        /// <summary>
        /// IIf(predicate, q=>q.Where(...), q=>q.OrderBy(...));
        /// </summary>
        public static IEnumerable<U> IIf<T, U>(this IEnumerable<T> outer, bool predicate, Func<IEnumerable<T>, IEnumerable<U>> evalTrue, Func<IEnumerable<T>, IEnumerable<U>> evalFalse)
        {
            if (outer is IQueryable) { throw new Exception("Implicit enumeration"); }

            return predicate ? evalTrue(outer) : evalFalse(outer);
        }
    }
}
