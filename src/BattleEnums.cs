/*
 * Lists the battle's fixed choices, and lets an Animator be told to play a BattleAction by name.
 */
using UnityEngine;

namespace MMO.Battle
{
    public enum BattleCommandType { Attack, Defend, Flee, UseItem }

    public enum BattleSide { Player, Enemy }

    public enum BattlePhase { Idle, Start, PlayerTurn, Resolving, EnemyTurn, Victory, Defeat }

    public enum BattleEndReason { Victory, Defeat, Flee }

    // 战斗动作：Animator 里的状态与它同名
    public enum BattleAction { Idle, Attack, Skill, Die, Flee }

    /// <summary>
    /// Order matters, because the value is used as an index into BattleVoice.clips.
    /// </summary>
    public enum BattleSfxType { Shout, Hit, Cast, Hurt, Die }

    public static class BattleActionExtensions
    {
        /// <summary>
        /// Plays the state named after the member, so BattleAction.Flee plays "Flee"; renaming a
        /// member needs the matching Animator state renamed.
        /// </summary>
        public static void Play(this Animator animator, BattleAction action) => animator.Play(action.ToString());
    }
}
