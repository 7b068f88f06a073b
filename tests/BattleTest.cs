/*
 * Base class for battle tests. Each test builds the example scene, sends console output to a
 * buffer, and records log lines and the end reason. It then steps the engine frame by frame until
 * a condition holds. Each hero turn start sets a flag that WaitForHero clears, so Orders sends one
 * line per turn start. Dispose destroys every engine object and restores the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MMO.Battle;
using MMO.Core;
using MMO.Example;
using Xunit;

// 引擎替身和游戏单例是全局的：测试逐个跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MMO.Tests
{
    // 用示例入口同一套场景开一场战斗；暴击和法术先关掉，需要的测试再打开
    public abstract class BattleTest : IDisposable
    {
        protected readonly BattleManager battle;
        protected readonly List<BattleEntity> players;
        protected readonly List<BattleEntity> enemies;
        protected readonly MonsterData monster;
        protected readonly List<string> log = new List<string>();
        protected readonly StringWriter output = new StringWriter();
        private readonly TextWriter consoleOut = Console.Out;
        protected BattleEndReason? end;
        protected int frames;
        /// <summary>
        /// Set by each turn-start event; cleared only by WaitForHero.
        /// </summary>
        private bool heroWaiting;

        protected BattleTest()
        {
            Console.SetOut(output);
            battle = Program.CreateScene(out players, out enemies, out monster);
            battle.OnLog += log.Add;
            battle.OnBattleEnd = reason => end = reason;
            battle.OnPlayerTurnStart += () => heroWaiting = true;
            foreach (var u in players.Concat(enemies)) u.critChance = 0f;
            monster.magicChance = 0f;
        }

        protected void Start() => battle.StartBattle(players, enemies, monster);

        protected void RunUntil(Func<bool> done, float seconds = 120f)
        {
            // The condition is checked before each step, so a condition that already holds costs
            // no frame; frames keeps counting across calls.
            for (var t = 0f; !done() && t < seconds; t += Program.FrameTime, frames++)
                Engine.Step(Program.FrameTime);
        }

        // 等到有英雄在等指令（和示例入口一样，每个英雄只认一次）
        protected void WaitForHero()
        {
            RunUntil(() => heroWaiting || end != null);
            // Cleared even when the battle ended, so the next wait needs a fresh turn start.
            heroWaiting = false;
        }

        // 每行给当时等指令的那个英雄
        protected void Orders(params string[] lines)
        {
            foreach (var line in lines)
            {
                WaitForHero();
                Program.GiveOrders(battle, line);
            }
        }

        protected void FinishRound()
        {
            // Leave the current player turn first; otherwise the second wait would return at once.
            RunUntil(() => battle.Phase != BattlePhase.PlayerTurn);
            RunUntil(() => battle.Phase == BattlePhase.PlayerTurn || end != null);
        }

        public void Dispose()
        {
            // The list is copied first, so destroying objects does not enumerate the live
            // collection.
            foreach (var go in Engine.Objects.ToList()) UnityEngine.Object.Destroy(go);
            Engine.Step(0f);
            Console.SetOut(consoleOut);
        }
    }
}
