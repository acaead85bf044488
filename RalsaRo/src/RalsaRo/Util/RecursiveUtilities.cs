using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaRo.Util
{
    //
    // Static utilities class, implementaing various recursive traversals of trees that contain recursive child nodes
    //.
    // Traversals include, top-down filtering, counting or mapping.
    //   
    //
    public static class RecursiveUtilities
    {
        #region Static Members
        public static List<T> ToList<T>(IEnumerable<T> rootNodes, Func<T, IEnumerable<T>> childrenFunction) where T : class
        {
            return Where(rootNodes, childrenFunction, x => true);
        }

        /// <summary>
        /// Pre-order walk, so parents come before their children in the result. Null roots give
        /// null; empty roots give an empty list.
        /// </summary>
        public static List<T> Where<T>(IEnumerable<T> rootNodes, Func<T, IEnumerable<T>> childrenFunction, Func<T, bool> condition) where T : class
        {
            if (rootNodes == null)
            {
                return null;
            }

            var result = new List<T>();

            ForEach(rootNodes, childrenFunction, (x) =>
            {
                if (condition(x))
                {
                    result.Add(x);
                }
            });

            return result;
        }

        //
        // Same as Enuerable.First, but in recursive domain,
        //
        // The function searches for the first element satisfying the condition in a hierarchical tree, starting from its root using a pre-order or optional post-order, traversals.
        //
        // In contrast to LINQ Enumerable.First, which expects a sequence, here is expected a collection of root nodes
        // which are preprocessed and assembled inside a root node function into a sequence
        //
        public static T First<T>(IEnumerable<T> rootNodes, Func<T, IEnumerable<T>> childrenFunction, Func<T, bool> condition, bool topDown = true) where T : class
        {
            if (rootNodes == null)
            {
                return default(T);
            }

            // Top-down checks a node before its subtree; bottom-up searches the subtree first and
            // checks the node after it.
            foreach (var node in rootNodes)
            {
                if (topDown && condition(node))
                {
                    return node;
                }

                var result = First(childrenFunction(node), childrenFunction, condition, topDown);

                // Null means "not found" here, which is why T is limited to reference types.
                if (result != null)
                {
                    return result;
                }

                if (!topDown && condition(node))
                {
                    return node;
                }
            }

            return default(T);
        }

        //
        // Executes an action on a hierarchical tree, starting from its root using a pre-order or optional post-order, traversals.
        //
        public static void ForEach<T>(IEnumerable<T> rootNodes, Func<T, IEnumerable<T>> childrenFunction, Action<T> action, bool topDown = true) where T : class
        {
            if (rootNodes == null)
            {
                return;
            }

            // One recursive call per tree level. A null children sequence simply ends that branch.
            foreach (var node in rootNodes)
            {
                if (topDown)
                    action(node);

                ForEach(childrenFunction(node), childrenFunction, action, topDown);

                if (!topDown)
                    action(node);
            }
        }

        public static List<TNew> Select<TOld, TNew>(IEnumerable<TOld> nodes, Func<TOld, IEnumerable<TOld>> childrenFunction, Func<TOld, List<TNew>, TNew> mapFunction)
        {
            if (nodes == null)
                return null;

            var resultList = new List<TNew>();
            foreach (TOld node in nodes)
            {
                // Children are mapped before their parent, so mapFunction receives already mapped
                // children: an empty list for no children, null if childrenFunction returned null.
                var mappedChildren = Select(childrenFunction(node), childrenFunction, mapFunction);
                var resultNode = mapFunction(node, mappedChildren);
                resultList.Add(resultNode);
            }
            return resultList;
        }

        public static int Count<T>(IEnumerable<T> nodes, Func<T, IEnumerable<T>> childrenFunction)
        {
            // Counts leaves only, not all nodes: a root with two leaf children gives 2 and a lone
            // root gives 1. childrenFunction must not return null here.
            return nodes.Select(node =>
            {
                var children = childrenFunction(node);

                return (children.Count() == 0) ? 1 : Count(children, childrenFunction);
            })
            .Aggregate(0, (result, count) => result + count);
        }

        //
        // Function calculates the max depth off the whole tree
        //
        public static int Depth<T>(IEnumerable<T> nodes, Func<T, IEnumerable<T>> childrenFunction)
        {
            return DepthInternal(nodes, childrenFunction, 1);
        }

        private static int DepthInternal<T>(IEnumerable<T> nodes, Func<T, IEnumerable<T>> childrenFunction, int depth)
        {
            // Counts levels starting at 1: a lone root gives 1, and a root with one child gives 2.
            // An empty sequence returns the seed, so it also gives 1.
            return nodes.Aggregate(depth, (deepestDepth, node) => 
            {
                var children = childrenFunction(node);
                var actDepth = (children.Count() == 0) ? depth : DepthInternal(children, childrenFunction, depth + 1);

                return  (deepestDepth > actDepth) ?  deepestDepth : actDepth;
                
            });
        }

        public static List<T> pruneTree<T>(List<T> nodes, Func<T, List<T>> childrenFunction, Func<T, bool> condition)
        {
            if (nodes == null)
                return null;
            if (nodes.Count == 0)
                return new List<T>();

            // Only top-level nodes passing condition are kept. The input list is not modified, but
            // the kept nodes' children lists are changed in place. The query is lazy, so condition
            // runs again for each root when ToList builds the result.
            var toPrune = nodes.Where(x => condition(x));

            foreach (var node in toPrune)
            {
                pruneTreeInternal(node, childrenFunction, condition);
            }

            return toPrune.ToList();
        }

        private static void pruneTreeInternal<T>(T node, Func<T, List<T>> childrenFunction, Func<T, bool> condition)
        {
            var children = childrenFunction(node);
            if (children == null)
                return;

            // Loops over a copy so removing from children does not break the enumeration. A
            // removed child goes with its whole subtree; kept children are pruned recursively.
            foreach (var child in new List<T>(children))
            {
                if (!condition(child))
                {
                    var id = children.IndexOf(child);
                    children.RemoveAt(id);
                    continue;
                }
                pruneTreeInternal(child, childrenFunction, condition);
            }
        }
        #endregion
    }
}
