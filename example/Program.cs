/*
 * Builds a small battle scene from plain objects, then drives it the way the engine would. Each
 * loop iteration advances the clock by one fixed frame. Whenever BattleManager signals that a
 * hero's turn has started, the loop prints every unit and turns one typed line into HUD clicks.
 * CreateScene wires up the shared save, the voices and the units. GiveOrders maps words to
 * BattleManager calls, with Number and UnitAt turning the next word into a slot or unit, or into
 * -1 or null. The loop ends only when OnBattleEnd hands over a reason.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MMO.Battle;
using MMO.Core;

namespace MMO.Example
{
    // 示例入口：替引擎建好战斗场景、一帧帧推进，再像 HUD 一样把玩家敲的指令转给 BattleManager
    public static class Program
    {
        /// <summary>
        /// The clock moves only inside Engine.Step, so game time stands still while
        /// Console.ReadLine waits, and typing never uses up a countdown. At 0.05 s per step, 30
        /// seconds of game time take 600 steps.
        /// </summary>
        public const float FrameTime = 0.05f;   // 每帧推进的游戏时间（秒），不按真实时间等

        public static int Main()
        {
            var battle = CreateScene(out var players, out var enemies, out var monster);
            var heroWaiting = false;
            BattleEndReason? end = null;
            // Handlers are attached before StartBattle so no turn start or end raised from then on
            // is missed. OnPlayerTurnStart is added with +=, while OnBattleEnd is assigned with =,
            // which replaces any handler set earlier.
            battle.OnPlayerTurnStart += () => heroWaiting = true;
            battle.OnBattleEnd = reason => end = reason;
            battle.StartBattle(players, enemies, monster);

            while (end == null)
            {
                Engine.Step(FrameTime);
                // Steps with no turn-start signal just keep the battle running; animations and
                // enemy turns advance only through these steps.
                if (!heroWaiting) continue;
                // The flag is cleared before reading so that the next OnPlayerTurnStart, raised in
                // a later step, sets it again; one line is read per signal.
                heroWaiting = false;
                PrintUnits(battle);
                // ReadLine returns null once input runs out; GiveOrders treats that like an empty
                // line and gives no order.
                GiveOrders(battle, Console.ReadLine());
            }
            Console.WriteLine($"战斗结束：{end}");
            return 0;
        }

        // 场景：游戏总管（玩家存档和背包）、音效总管、三个英雄、两只树妖、战斗管理器
        public static BattleManager CreateScene(out List<BattleEntity> players, out List<BattleEntity> enemies, out MonsterData monster)
        {
            // This save is both GameManager.Player and the first hero's linkedPlayer, so the party
            // bag and 男孩's MP live in one object; a blue potion on 男孩 raises this currentMp.
            var save = new PlayerData { characterId = 0, currentMp = 20, MaxMp = 40 };
            save.bag.Add(new BagItem { itemId = 1, count = 2 });   // 格 0：红药水
            save.bag.Add(new BagItem { itemId = 2, count = 1 });   // 格 1：蓝药水
            save.bag.Add(new BagItem { itemId = 3, count = 1 });   // 格 2：回城卷轴（战斗中不能用）
            // AddComponent runs Awake at once, so GameManager.Instance points at this component
            // before Player is assigned on the same line.
            new GameObject("GameManager").AddComponent<GameManager>().Player = save;

            var audio = new GameObject("AudioManager").AddComponent<AudioManager>();
            // Until this line the AudioManager has no source, and Play would skip every clip.
            audio.sfxSource = audio.gameObject.AddComponent<AudioSource>();
            audio.fleeClip = new AudioClip { name = "逃跑" };
            audio.battleVoices.Add(Voice("男孩", 0, null));
            audio.battleVoices.Add(Voice("女孩", 1, null));
            audio.battleVoices.Add(Voice("小孩", 2, null));
            // The monster voice keeps characterId -1, so it is found only by monsterName, while
            // each hero voice is found only by its id.
            audio.battleVoices.Add(Voice("树妖", -1, "树妖"));

            monster = new MonsterData { monsterName = "树妖", normalSkillName = "藤鞭", magicSkillName = "毒雾", magicChance = 0.3f, magicMultiplier = 1.5f };
            players = new List<BattleEntity>
            {
                Unit("男孩", BattleSide.Player, new Vector3(-6f, 2f, 0f), 12, 30, 0.1f, 120, 5),
                Unit("女孩", BattleSide.Player, new Vector3(-6f, 0f, 0f), 15, 22, 0.15f, 90, 3),
                Unit("小孩", BattleSide.Player, new Vector3(-6f, -2f, 0f), 10, 18, 0.2f, 80, 2),
            };
            // Heroes 1 and 2 get their own PlayerData for MP and voice id, while items still come
            // from the save's bag held by GameManager.
            players[0].linkedPlayer = save;
            players[1].linkedPlayer = new PlayerData { characterId = 1, currentMp = 30, MaxMp = 60 };
            players[2].linkedPlayer = new PlayerData { characterId = 2, currentMp = 10, MaxMp = 30 };
            enemies = new List<BattleEntity>
            {
                Unit("树妖A", BattleSide.Enemy, new Vector3(6f, 1f, 0f), 11, 20, 0.05f, 100, 4),
                Unit("树妖B", BattleSide.Enemy, new Vector3(6f, -1f, 0f), 8, 20, 0.05f, 100, 4),
            };
            // Both enemies point at the same MonsterData, so changing it, as the tests do with
            // magicChance, changes both.
            foreach (var e in enemies) e.monsterData = monster;

            // By the time these controllers are set, AddComponent has already run BattleManager's
            // Awake.
            var battle = new GameObject("BattleManager").AddComponent<BattleManager>();
            battle.hitEffectController = new RuntimeAnimatorController { name = "粒子特效" };
            battle.healEffectController = new RuntimeAnimatorController { name = "加血特效" };
            battle.manaEffectController = new RuntimeAnimatorController { name = "加蓝特效" };
            battle.castEffectController1 = new RuntimeAnimatorController { name = "爆炸" };
            battle.castEffectController2 = new RuntimeAnimatorController { name = "爆炸 (2)" };
            battle.castEffectController3 = new RuntimeAnimatorController { name = "爆炸 (3)" };
            return battle;
        }

        // 玩家的一行指令，按顺序当作 HUD 上的点击
        public static void GiveOrders(BattleManager battle, string line)
        {
            // RemoveEmptyEntries drops repeated spaces, and a null line becomes empty so the loop
            // does nothing. Words are read left to right as successive clicks: "item 0 hero 1"
            // selects bag slot 0, then clicks hero 1 as its target.
            var words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                switch (words[i])
                {
                    // ++i consumes the next word as the index, so a bad number still uses up that
                    // word and clicks null: "attack x defend" clicks null, then defends.
                    case "attack": battle.OnUnitClicked(UnitAt(battle.Enemies, words, ++i)); break;
                    case "hero": battle.OnUnitClicked(UnitAt(battle.Players, words, ++i)); break;
                    // A missing or non-numeric slot passes -1 to PlayerSelectItemTarget.
                    case "item": battle.PlayerSelectItemTarget(Number(words, ++i)); break;
                    case "cancel": battle.CancelItemSelection(); break;
                    case "defend": battle.PlayerDefend(); break;
                    case "flee": battle.PlayerFlee(); break;
                    // Unknown words are reported and skipped; the words after them are still
                    // processed.
                    default: Console.WriteLine($"看不懂的指令：{words[i]}"); break;
                }
            }
        }

        /// <summary>
        /// Gives -1 when the index runs past the end or the word is not an integer, such as "2a".
        /// </summary>
        private static int Number(string[] words, int i) => i < words.Length && int.TryParse(words[i], out var n) ? n : -1;

        private static BattleEntity UnitAt(List<BattleEntity> units, string[] words, int i)
        {
            var n = Number(words, i);
            // A negative or too-large index gives null, so "attack 5" against two enemies passes
            // null to OnUnitClicked.
            return n >= 0 && n < units.Count ? units[n] : null;
        }

        private static void PrintUnits(BattleManager battle)
        {
            // The labels are the exact words GiveOrders accepts; fallen units stay listed with hp
            // 0.
            for (var i = 0; i < battle.Players.Count; i++) PrintUnit($"hero {i}", battle.Players[i]);
            for (var i = 0; i < battle.Enemies.Count; i++) PrintUnit($"attack {i}", battle.Enemies[i]);
            Console.WriteLine("请输入指令（attack N / hero N / item S / cancel / defend / flee；空行 = 等倒计时）：");
        }

        private static void PrintUnit(string word, BattleEntity u)
        {
            // Only heroes carry linkedPlayer, so enemies print no MP.
            var mp = u.linkedPlayer != null ? $"  法力 {u.linkedPlayer.currentMp}/{u.linkedPlayer.MaxMp}" : "";
            Console.WriteLine($"  {word}：{u.displayName}  生命 {u.hp}/{u.maxHp}{mp}");
        }

        private static BattleEntity Unit(string name, BattleSide side, Vector3 station, int speed, int attack, float critChance, int hp, int defense)
        {
            // The body starts at the station, and originPos holds the same point, which is where
            // an attacker returns.
            var body = new GameObject(name);
            body.transform.position = station;
            // hp and maxHp start equal, so every unit begins at full health; the Animator gets no
            // controller here.
            return new BattleEntity
            {
                displayName = name, side = side, speed = speed, attack = attack, critChance = critChance,
                hp = hp, maxHp = hp, defense = defense, body = body, originPos = station,
                sprite = body.AddComponent<SpriteRenderer>(), animator = body.AddComponent<Animator>(),
            };
        }

        private static BattleVoice Voice(string who, int characterId, string monsterName)
        {
            // Each index must equal (int)BattleSfxType, because PlayBattleSfx picks
            // clips[(int)type]; Hurt is 3, so it finds "男孩_受伤".
            string[] kinds = { "喊叫", "打击", "施法", "受伤", "死亡" };   // BattleSfxType 的顺序
            var clips = new AudioClip[kinds.Length];
            for (var t = 0; t < kinds.Length; t++) clips[t] = new AudioClip { name = $"{who}_{kinds[t]}" };
            return new BattleVoice { characterId = characterId, monsterName = monsterName, clips = clips };
        }
    }
}
