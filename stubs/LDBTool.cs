// Small working replacement of the data-loading library LDBTool: PostAddProto queues protos, and
// the load step that the host runs at the game's data load (PostAddData) calls PostAddDataAction,
// merges the queue into LDB and sets Finshed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PostAddDataAction;
        /// <summary>Protos waiting for the data load, one batch per proto type.</summary>
        public static List<List<Proto>> PostToAdd = new List<List<Proto>>();
        public static bool Finshed;

        public static void PostAddProto(Proto proto)
        {
            List<Proto> batch = PostToAdd.Find(b => b[0].GetType() == proto.GetType());
            if (batch == null)
            {
                batch = new List<Proto>();
                PostToAdd.Add(batch);
            }
            batch.Add(proto);
        }

        public static void AddProtosToSet<T>(ProtoSet<T> set, List<Proto> protos) where T : Proto
        {
            set.dataArray = set.dataArray.Concat(protos.Cast<T>()).ToArray();
        }

        public static void PostAddData()
        {
            PostAddDataAction?.Invoke();
            foreach (List<Proto> batch in PostToAdd)
            {
                if (batch[0] is ItemProto)
                {
                    AddProtosToSet(LDB.items, batch);
                }
                else if (batch[0] is RecipeProto)
                {
                    AddProtosToSet(LDB.recipes, batch);
                }
                else if (batch[0] is TechProto)
                {
                    AddProtosToSet(LDB.techs, batch);
                }
            }
            PostToAdd.Clear();
            Finshed = true;
        }
    }
}
