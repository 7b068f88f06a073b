/*
 * Holds one hero's chosen action until it is carried out, and renders it as the text logged after
 * the choice.
 */
namespace MMO.Battle
{
    // 一条指令：谁、做什么、对谁、用哪格道具（-1 = 不用道具）
    public class BattleCommand
    {
        public BattleEntity actor;
        public BattleCommandType type;
        public BattleEntity target;
        public int bagSlot;

        public BattleCommand(BattleEntity actor, BattleCommandType type, BattleEntity target, int bagSlot)
        {
            this.actor = actor;
            this.type = type;
            this.target = target;
            this.bagSlot = bagSlot;
        }

        // 日志里「已选择：」后面的文字
        public string Describe()
        {
            switch (type)
            {
                case BattleCommandType.Attack: return $"攻击 {target.displayName}";
                case BattleCommandType.Defend: return "防御";
                case BattleCommandType.Flee: return "逃跑";
                // UseItem falls to this default. Both UseItem and Attack read target.displayName,
                // so they need a non-null target; Defend and Flee ignore it.
                default: return $"对 {target.displayName} 使用道具";
            }
        }
    }
}
