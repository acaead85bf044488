/*
 * Turns Tekla model objects into solids by matching each object against five supported kinds, and
 * publishes those kinds as a type list.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;

namespace TeklaShared
{
    public class Elements
    {
        public static List<ISolid> GetSolids(IEnumerable<ModelObject> objects)
        {
            var results = new List<ISolid>();

            foreach (var modelObject in objects)
            {
                // Objects of other types are skipped, so the list can be shorter than the input;
                // the first matching case wins and results keep input order.
                switch (modelObject)
                {
                    case Part part:
                        results.Add(part.GetSolid());
                        break;
                    case PourObject pourObject:
                        results.Add(pourObject.GetSolid());
                        break;
                    case BoltArray boltArray:
                        results.Add(boltArray.GetSolid());
                        break;
                    case Reinforcement reinforcement:
                        results.Add(reinforcement.GetSolid());
                        break;
                    case BaseWeld baseweld:
                        results.Add(baseweld.GetSolid());
                        break;
                }
            }

            return results;
        }

        /// <summary>
        /// Holds the same five types that GetSolids handles; readonly fixes only the array
        /// reference, so its elements can still be replaced.
        /// </summary>
        public static readonly Type[] TypeFilter =
        {
            typeof(PourObject),
            typeof(Part),
            typeof(BoltArray),
            typeof(Reinforcement),
            typeof(BaseWeld)
        };
    }
}
