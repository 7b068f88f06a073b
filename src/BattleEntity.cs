/*
 * Holds one combatant's stats and scene objects, and applies the hp changes of a hit or a heal.
 * TakeDamage reads isDefending, which stays set from Defend until EndTurn clears it.
 */
using UnityEngine;
using MMO.Core;

namespace MMO.Battle
{
    // 一个战斗单位（我方英雄或敌方怪物）：数值 + 场景里的表现
    [System.Serializable]
    public class BattleEntity
    {
        public string displayName;
        public BattleSide side;
        public int speed;                 // 速度：行动顺序，快的先动
        public int attack;
        [Range(0f, 1f)] public float critChance;  // 暴击率（0~1）
        public int hp;
        public int maxHp;
        public int defense;               // 物理伤害减去防御，法术无视防御
        public bool isDefending;          // 本回合防御中：受伤减半

        public GameObject body;
        public SpriteRenderer sprite;
        public Animator animator;         // 为空 = 没有动画（如静态怪物）
        public Vector3 originPos;         // 站位：攻击完跑回这里
        public bool defaultFlipX;

        public PlayerData linkedPlayer;   // 我方：关联的存档（法力、角色声线）
        public MonsterData monsterData;   // 敌方：怪物数据（技能、声线）

        public bool IsAlive => hp > 0;

        // 返回实际扣的血量；防御在这里扣，法术无视防御，防御中减半，血量不低于 0
        public int TakeDamage(int damage, bool isMagic)
        {
            // A physical 30 against defense 4 gives 26; an attack below defense gives 0 rather
            // than healing.
            var dmg = Mathf.Max(0, isMagic ? damage : damage - defense);
            // Integer halving rounds down, so 17 becomes 8; magic 30 on a defender becomes 15.
            if (isDefending) dmg /= 2;
            hp = Mathf.Max(0, hp - dmg);
            // The returned figure is not capped by the hp left: 26 against hp 10 returns 26, while
            // hp stops at 0.
            return dmg;
        }

        // 返回实际回复量（满血时为 0）
        public int Heal(int amount)
        {
            // With hp 50 of 90, a heal of 50 gains 40; at full hp the gain is 0.
            var gain = Mathf.Min(amount, maxHp - hp);
            hp += gain;
            return gain;
        }

        public void Defend() => isDefending = true;

        public void EndTurn() => isDefending = false;
    }
}
