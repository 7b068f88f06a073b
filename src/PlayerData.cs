/*
 * Holds a hero's save: id, MP, and the bag of item stacks indexed by slot.
 */
using System.Collections.Generic;

namespace MMO.Core
{
    // 角色存档数据
    [System.Serializable]
    public class PlayerData
    {
        public int characterId;   // 0 = 男孩，1 = 女孩，2 = 小孩（决定施法特效槽和声线）
        public int currentMp;
        /// <summary>
        /// Nothing here keeps currentMp at or below MaxMp.
        /// </summary>
        public int MaxMp { get; set; }

        // 背包：按格子编号存放，清空一格不影响其它格的编号（HUD 按格子网格显示）；null = 空格
        public List<BagItem> bag = new List<BagItem>();

        /// <summary>
        /// An out-of-range slot and an emptied slot both give null, so callers cannot tell them
        /// apart.
        /// </summary>
        public BagItem GetBagItem(int slot) => slot >= 0 && slot < bag.Count ? bag[slot] : null;

        public void ClearBagSlot(int slot)
        {
            // Out-of-range slots are ignored.
            if (slot >= 0 && slot < bag.Count) bag[slot] = null;
        }
    }

    // 背包里的一叠道具
    [System.Serializable]
    public class BagItem
    {
        public int itemId;
        public int count;
    }
}
