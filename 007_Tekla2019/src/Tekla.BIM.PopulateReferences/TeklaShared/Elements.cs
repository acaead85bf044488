using Tekla.Structures.Model;
using System.Collections.Generic;
using Tekla.Structures.Solid;
using System;

namespace TeklaShared
{
    public class Elements
    {
        public static Type[] TypeFilter = new[]
        {
            typeof(PourObject),
            typeof(Part),
            typeof(BoltArray),
            typeof(Reinforcement),
            typeof(BaseWeld),
        };

        public static List<ISolid> GetSolids(IEnumerable<ModelObject> objects)
        {
            var solids = new List<ISolid>();
            foreach (var modelObject in objects)
            {
                switch (modelObject)
                {
                    case Part part:
                        solids.Add(part.GetSolid());
                        break;
                    case PourObject pourObject:
                        solids.Add(pourObject.GetSolid());
                        break;
                    case BoltArray boltArray:
                        solids.Add(boltArray.GetSolid());
                        break;
                    case Reinforcement reinforcement:
                        solids.Add(reinforcement.GetSolid());
                        break;
                    case BaseWeld weld:
                        solids.Add(weld.GetSolid());
                        break;
                }
            }

            return solids;
        }
    }
}
