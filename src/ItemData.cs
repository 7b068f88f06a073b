/*
 * Describes items and looks them up by id in a fixed static table.
 */
using System.Collections.Generic;

namespace MMO.Core
{
    // 道具数据
    [System.Serializable]
    public class ItemData
    {
        public int itemId;
        public string itemName;
        public int healAmount;   // 恢复生命
        public int manaAmount;   // 恢复法力

        // 道具表
        private static readonly List<ItemData> table = new List<ItemData>
        {
            new ItemData { itemId = 1, itemName = "红药水", healAmount = 50 },
            new ItemData { itemId = 2, itemName = "蓝药水", manaAmount = 30 },
            new ItemData { itemId = 3, itemName = "回城卷轴" },
        };

        /// <summary>
        /// An unknown id gives null, since List.Find returns the default; id 3 restores neither hp
        /// nor MP.
        /// </summary>
        public static ItemData FindById(int itemId) => table.Find(d => d.itemId == itemId);
    }
}
