/*
 * Holds the settings shared by every enemy that points at it.
 */
namespace MMO.Core
{
    // 怪物数据：名字（也选声线）、技能
    [System.Serializable]
    public class MonsterData
    {
        public string monsterName;
        public string normalSkillName;
        public string magicSkillName;
        public float magicChance;        // 放法术的概率（0~1）
        /// <summary>
        /// Defaults to 1, so magic hits as hard as the attack stat unless set; 1.5 on attack 20
        /// gives 30.
        /// </summary>
        public float magicMultiplier = 1f;
    }
}
