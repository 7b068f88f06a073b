/*
 * xUnit tests that play the battle on the BattleTest scene and check log lines, events, unit
 * numbers, effect objects and printed sounds. Orders are GiveOrders lines, one per living hero,
 * taken in speed order: 女孩 (15), then 男孩 (12), then 小孩 (10). The worked numbers use the stats from
 * Program.CreateScene. Enemies have attack 20, defense 4 and hp 100; heroes have defense 5, 3 and
 * 2.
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

namespace MMO.Tests
{
    public class BattleJobsTests : BattleTest
    {
        /// <summary>
        /// Effects are found by name among objects still in the scene, so a destroyed effect drops
        /// out of the list.
        /// </summary>
        private List<GameObject> Effects() => Engine.Objects.Where(o => o.name == "BattleEffect").ToList();

        /// <summary>
        /// Sound lines are those the stub AudioSource prints: "[音效] " plus the clip name.
        /// </summary>
        private List<string> Sounds() => output.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[音效] ")).ToList();

        [Fact]
        public void StartBattle_LogsMonsterAndLivingUnitsFastestFirst_ThenAsksFastestHero()
        {
            // With 树妖B down, the turn-order list shows only the four living units.
            enemies[1].hp = 0;
            var timer = new List<float>();
            battle.OnTurnTimer += timer.Add;
            Start();
            WaitForHero();
            Assert.Equal("战斗开始！树妖 出现了！", log[0]);
            // The order list is sorted by speed, with 树妖A (11) between 男孩 and 小孩.
            Assert.Equal(new[] { "  女孩（速度 15）", "  男孩（速度 12）", "  树妖A（速度 11）", "  小孩（速度 10）" }, log.Skip(2).Take(4));
            Assert.StartsWith("请下达指令（倒计时 30 秒）", log[6]);
            Assert.Equal("轮到 女孩（速度 15）下达指令。", log.Last());
            Assert.Equal(BattlePhase.PlayerTurn, battle.Phase);
            // The first timer value is the default 30-second limit.
            Assert.Equal(30f, timer[0]);
        }

        [Fact]
        public void Attack_HitsForAttackLessDefence_DoubledOnCrit_AndRunsBack()
        {
            players[1].critChance = 1f;
            var hits = new List<(BattleEntity, int, bool)>();
            battle.OnDamageDealt += (t, d, crit) => hits.Add((t, d, crit));
            Start();
            // 女孩 attacks 树妖A, 男孩 attacks 树妖B, and 小孩 defends.
            Orders("attack 0", "attack 1", "defend");
            FinishRound();
            Assert.Contains((enemies[0], 40, true), hits);    // 22 × 2 − 4
            Assert.Contains((enemies[1], 26, false), hits);   // 30 − 4
            Assert.Equal(60, enemies[0].hp);
            Assert.Contains("树妖A 受到 40 点伤害！（暴击！）", log);
            // The attacker ends the round back at its originPos.
            Assert.Equal(players[1].originPos, players[1].body.transform.position);
        }

        [Fact]
        public void Attack_OnFallenTargetSwitchesToLivingEnemy_AndClicksOnDeadOrOwnUnitGiveNoOrder()
        {
            // At hp 10, 树妖A falls to 女孩's hit of at least 22 − 4 = 18.
            enemies[0].hp = 10;
            Start();
            // Clicking hero 0 (an own unit) gives no order, so 男孩's order is the attack 0 that
            // follows.
            Orders("attack 0", "hero 0 attack 0", "defend");
            FinishRound();
            Assert.Contains("男孩 原定目标已倒下，改为攻击 树妖B！", log);
            // 男孩 hits 树妖B instead: 100 − (30 − 4) = 74.
            Assert.Equal(74, enemies[1].hp);

            WaitForHero();
            var count = log.Count;
            // 树妖A is dead and hero 1 is an own unit, so neither click logs anything.
            Program.GiveOrders(battle, "attack 0 hero 1");
            Assert.Equal(count, log.Count);
        }

        [Fact]
        public void Defend_HalvesEveryHitOfTheRound_ThenIsCleared()
        {
            players[0].hp = players[1].hp = 0;   // 只剩比树妖A 慢的小孩
            Start();
            Orders("defend");
            FinishRound();
            Assert.Equal(2, log.Count(l => l == "小孩 受到 9 点伤害！（防御减伤）"));   // (20 − 2) / 2
            // 80 − 2 × 9 = 62.
            Assert.Equal(62, players[2].hp);
            // The flag has been cleared by the end of the round.
            Assert.False(players[2].isDefending);
        }

        [Fact]
        public void Flee_Success_PlaysFleeAndEndsBattle()
        {
            battle.fleeSuccessRate = 1f;
            Start();
            // Only 女孩's flee matters: it succeeds before any attack, so the flee clip is the only
            // sound.
            Orders("flee", "attack 0", "attack 0");
            RunUntil(() => end != null);
            Assert.Equal(BattleEndReason.Flee, end);
            Assert.Equal("Flee", players[1].animator.currentState);
            Assert.Equal(new[] { "[音效] 逃跑" }, Sounds());
        }

        [Fact]
        public void Flee_Failure_WastesTurn_AndStillPlaysSound()
        {
            battle.fleeSuccessRate = 0f;
            Start();
            // All three heroes flee and fail, so 树妖A keeps full hp.
            Orders("flee", "flee", "flee");
            FinishRound();
            Assert.Null(end);
            Assert.Equal(3, log.Count(l => l.EndsWith("逃跑失败！白白浪费了一个回合！")));
            Assert.Equal(3, Sounds().Count(s => s == "[音效] 逃跑"));
            Assert.Equal(100, enemies[0].hp);
        }

        [Fact]
        public void Potion_RestoresHpOrMpUpToMax_SpendsBottles_AndClearsEmptiedSlots()
        {
            // With attack 0, a physical hit gives 0 after defense, and magic 0 × multiplier is
            // also 0, so enemy turns change no hp.
            foreach (var e in enemies) e.attack = 0;
            players[1].hp = 50;
            var bag = GameManager.Instance.Player.bag;
            var recovered = new List<(BattleEntity, int, bool)>();
            battle.OnRecovered += (t, n, mana) => recovered.Add((t, n, mana));
            Start();
            // 女孩 gives herself a red (50 → 90, gain 40). 男孩 gives himself a blue (MP 20 → 40, gain
            // 20). 小孩 gives the second red to 男孩, who is at full hp.
            Orders("item 0 hero 1", "item 1 hero 0", "item 0 hero 0");
            FinishRound();
            // The wasted potion raises no OnRecovered, so only two entries appear.
            Assert.Equal(new[] { (players[1], 40, false), (players[0], 20, true) }, recovered);
            Assert.Equal(90, players[1].hp);
            Assert.Equal(40, players[0].linkedPlayer.currentMp);
            Assert.Contains("小孩 对 男孩 使用了【红药水】，生命已满，白喝了。", log);
            // Slot 0 held two reds and slot 1 one blue, so both slots end up empty; the scroll in
            // slot 2 stays.
            Assert.Null(bag[0]);
            Assert.Null(bag[1]);
            Assert.NotNull(bag[2]);
        }

        [Fact]
        public void Potion_RefusedWithoutOrder_AndChoosingIsLeftByCancelDefendOrFlee()
        {
            var choosing = new List<bool>();
            battle.OnItemSelectionChanged += choosing.Add;
            Assert.False(battle.PlayerSelectItemTarget(0));   // 没有英雄在等指令
            Start();
            WaitForHero();
            Assert.False(battle.PlayerSelectItemTarget(2));
            Assert.Contains("【回城卷轴】在战斗中无法使用。", log);
            Assert.False(battle.PlayerSelectItemTarget(7));   // 空格
            // "item 0" opens choosing (true). "attack 0" neither attacks nor closes it. "cancel"
            // closes it (false). "item 0" opens it again, and "defend" closes it and becomes 女孩's
            // order.
            Program.GiveOrders(battle, "item 0 attack 0 cancel item 0 defend");
            // 男孩 opens choosing, then flees, giving the last true and false.
            Orders("item 0 flee");
            Assert.Equal(new[] { true, false, true, false, true, false }, choosing);
            Assert.Contains("女孩 已选择：防御", log);
            Assert.Contains("男孩 已选择：逃跑", log);
            Assert.DoesNotContain(log, l => l.Contains("已选择：攻击"));
        }

        [Fact]
        public void Countdown_AtZero_AutoAttacksForHeroesStillWithoutOrder()
        {
            // Only 女孩 gets an order before the 2-second limit runs out.
            battle.turnTimeLimit = 2f;
            Start();
            Orders("defend");
            RunUntil(() => battle.Phase != BattlePhase.PlayerTurn);
            Assert.Contains("指令时间到！未选择的我方单位自动普通攻击。", log);
            Assert.Single(log, l => l.StartsWith("男孩 超时未选择，自动攻击树妖"));
            Assert.Single(log, l => l.StartsWith("小孩 超时未选择，自动攻击树妖"));
            Assert.DoesNotContain(log, l => l.StartsWith("女孩 超时"));
        }

        [Theory]
        [InlineData(1f, "毒雾")]
        [InlineData(0f, "藤鞭")]
        public void EnemyTurn_HitsLivingHeroWithMagicOrNormalSkill(float magicChance, string skill)
        {
            // A chance of 1 always casts the magic skill; 0 never does.
            monster.magicChance = magicChance;
            // With 男孩 down, the two orders go to 女孩 and 小孩.
            players[0].hp = 0;
            var hits = new List<(BattleEntity target, int dealt)>();
            battle.OnDamageDealt += (t, d, crit) => hits.Add((t, d));
            Start();
            Orders("defend", "defend");
            FinishRound();
            Assert.Equal(2, log.Count(l => l.EndsWith($"使用了【{skill}】！")));
            Assert.Equal(2, hits.Count);
            // From a normal hit, 女孩 (defense 3) takes (20 − 3) / 2 = 8 and 小孩 takes 9; magic gives
            // 30 / 2 = 15 to either.
            foreach (var (target, dealt) in hits)   // 法术 20 × 1.5 无视防御，普攻扣防御；防御中减半
                Assert.Equal(magicChance > 0f ? 15 : (20 - target.defense) / 2, dealt);
        }

        [Fact]
        public void Victory_WhenNoEnemyStands_EndsOneFrameLater_AndLaterClicksAreIgnored()
        {
            // At hp 1, each attack kills its target.
            foreach (var e in enemies) e.hp = 1;
            int loggedAt = -1, endedAt = -1;
            battle.OnLog += l => { if (l == "战斗胜利！") loggedAt = frames; };
            battle.OnBattleEnd = reason => { end = reason; endedAt = frames; };
            Start();
            Orders("attack 0", "attack 1", "defend");
            RunUntil(() => end != null);
            Assert.Equal(BattleEndReason.Victory, end);
            // OnBattleEnd fires exactly one frame after the victory line is logged.
            Assert.Equal(loggedAt + 1, endedAt);

            var count = log.Count;
            // After the end, every kind of click is ignored and logs nothing.
            Program.GiveOrders(battle, "attack 0 hero 0 item 0 defend flee");
            Assert.Equal(count, log.Count);
        }

        [Fact]
        public void Defeat_WhenNoHeroStands_CheckedRightAfterTheKillingHit()
        {
            players[0].hp = players[1].hp = 0;
            // 小孩, alone at hp 1, dies to 树妖A's first hit whichever skill it uses.
            players[2].hp = 1;
            Start();
            Orders("defend");
            RunUntil(() => end != null);
            Assert.Equal(BattleEndReason.Defeat, end);
            Assert.Equal(BattlePhase.Defeat, battle.Phase);
            Assert.Equal(0, players[2].hp);
            // The defeat check runs right after that hit, so 树妖B never acts.
            Assert.DoesNotContain(log, l => l.StartsWith("树妖B 使用了"));
        }

        [Fact]
        public void Effects_AppearAtUnitWithInspectorSettings_CastByCharacterId_NoneWithoutController()
        {
            // The cast effect should be raised by 1, scaled by 2 and drawn at order 7; a null heal
            // controller means no heal effect.
            battle.castEffectOffsetY = 1f;
            battle.castEffectScale = 2f;
            battle.castEffectOrder = 7;
            battle.healEffectController = null;
            Start();
            // 女孩 gives 小孩 a blue, 男孩 gives himself a red, and 小孩 defends.
            Orders("item 1 hero 2", "item 0 hero 0", "defend");
            RunUntil(() => log.Any(l => l.StartsWith("女孩 对 小孩 使用了")));
            // 女孩 has characterId 1, whose cast effect uses castEffectController2.
            var cast = Effects().Single(e => e.GetComponent<Animator>().runtimeAnimatorController == battle.castEffectController2);
            Assert.Equal(players[1].originPos + new Vector3(0f, 1f, 0f), cast.transform.position);
            Assert.Equal(Vector3.one * 2f, cast.transform.localScale);
            Assert.Equal(7, cast.GetComponent<SpriteRenderer>().sortingOrder);
            Assert.Single(Effects(), e => e.GetComponent<Animator>().runtimeAnimatorController == battle.manaEffectController
                && e.transform.position == players[2].originPos);

            // Waiting past castEffectDuration2 lets the destroy queue remove both effects.
            RunUntil(() => false, battle.castEffectDuration2 + 0.1f);
            Assert.Empty(Effects());
            RunUntil(() => log.Any(l => l.StartsWith("男孩 对 男孩 使用了")));
            // 男孩 (characterId 0) uses castEffectController1; with no heal controller, his cast is
            // the only effect.
            Assert.Equal(battle.castEffectController1, Effects().Single().GetComponent<Animator>().runtimeAnimatorController);
        }

        [Fact]
        public void Sound_IsTheActingUnitsVoice_HeroByIdMonsterByName()
        {
            players[2].linkedPlayer.characterId = 9;   // 没有这套声线：不出声
            Start();
            // 女孩 attacks, 男孩 defends, and 小孩 attacks silently.
            Orders("attack 0", "defend", "attack 0");
            FinishRound();
            var sounds = Sounds();
            // Hero sounds are named by character; the enemy's hurt, shout and hit sounds are named
            // by monster.
            foreach (var s in new[] { "女孩_喊叫", "女孩_打击", "树妖_受伤", "树妖_喊叫", "树妖_打击" })
                Assert.Contains("[音效] " + s, sounds);
            Assert.DoesNotContain(sounds, s => s.Contains("小孩"));
        }

        [Fact]
        public void Start_PlaysBattleToItsEndOnTypedOrders()
        {
            // Three lines cover the first round. After that ReadLine returns null, no orders are
            // given, and the countdown attacks for every hero until one side wins.
            Console.SetIn(new StringReader("attack 0\ndefend\nitem 0 hero 1\n"));
            Assert.Equal(0, Program.Main());
            var text = output.ToString();
            Assert.Contains("女孩 已选择：攻击 树妖A", text);
            Assert.Contains("男孩 已选择：防御", text);
            Assert.Contains("小孩 已选择：对 女孩 使用道具", text);
            Assert.Contains("超时未选择，自动攻击", text);
            Assert.Matches("战斗结束：(Victory|Defeat)", text);
        }
    }
}
