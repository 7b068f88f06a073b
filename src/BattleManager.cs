/*
 * Runs a turn-based battle between a player party and enemies as one chain of coroutines:
 * BattleFlow repeats RunTurn, which first collects one command per living party member in speed
 * order through CommandPhase, then plays every living unit's action in that same order. HUD input
 * reaches the manager through the public entry points (unit clicks, defend, flee, item selection);
 * each is gated by CanIssueCommand and recorded in pendingCommands. Update drives the countdown
 * shared by the whole party and fills in random attacks when it runs out. Attacks, item use and
 * flight are nested coroutines that move sprites and play animations, sounds and temporary
 * effects. Every attack ends with CheckResult, and EndBattle sets the battleEnded flag that all
 * loops and inputs check, then reports the outcome one frame later through OnBattleEnd.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MMO.Core;

namespace MMO.Battle
{
    // 战斗管理器：具体战斗的回合流程

    public class BattleManager : MonoBehaviour
    {
        // ---------------------- 配置（Inspector可调）----------------------
        [Header("回合配置")]
        [Tooltip("指令阶段整队共享倒计时（秒）；归零时还没下指令的我方单位自动普攻随机敌人")]
        public float turnTimeLimit = 30f;   // 整队倒计时：一个回合内所有我方单位共享，下完指令即止，归零未下指令者自动普攻随机敌人

        /// <summary>
        /// itemAnimTime is the whole wait after an item's heal or mana effect is applied;
        /// ExecuteUseItem returns the user to Idle only after this delay.
        /// </summary>
        [Header("使用道具")]
        [Tooltip("使用道具时角色动作播放时长（秒），播完本回合结束。当前借用「施法」动作，以后有专门动作再换")]
        public float itemAnimTime = 0.8f;        // 使用道具/施法动作时长，播完本回合结束

        /// <summary>
        /// fleeSuccessRate is compared with Random.value in PerformFlee. Random.value lies in 0..1
        /// inclusive, so 1 always succeeds and 0.5 succeeds about half the time.
        /// </summary>
        [Header("逃跑 / 防御")]
        [Range(0f, 1f)]
        [Tooltip("逃跑成功率（0~1），0.5 = 50%；成败在结算阶段判定")]
        public float fleeSuccessRate = 0.5f;  // 成败在结算阶段现场判定，不在下指令时抽
        /// <summary>
        /// fleeAnimTime is only waited on a successful escape, and EndBattle runs after it. A
        /// failed escape plays the same animation without waiting.
        /// </summary>
        [Tooltip("逃跑成功时，逃跑动作播放时长（秒）。播完才切回地图——设太短会看不到动作，按素材实际时长填")]
        public float fleeAnimTime = 1.0f;        // 逃跑成功后播放角色逃跑动作，播完才切回地图

        // 技能名（玩家不再侧拉技能条选技能，但战斗日志仍要显示技能名）：
        [Header("玩家普攻")]
        [Tooltip("玩家普攻技能名（战斗日志显示）")]
        public string playerNormalSkillName = "普通攻击";   // 玩家普攻（战斗日志显示）

        // 只有「攻击者无动画」（如静态怪物，Animator 为空）的回退停顿
        // 正常攻击时间不再硬编码，统一改用 attackAnimTime
        [Tooltip("玩家攻击冲刺的落点向右（朝敌方）额外偏移量；0 = 不偏移，值越大越贴近敌方")]
        public float playerAttackOffsetX = 5.5f;            // 玩家冲向敌方的右侧落点额外偏移
        /// <summary>
        /// PerformAttack subtracts enemyAttackOffsetX from the x of GetAttackStandPos for enemy
        /// attackers and adds playerAttackOffsetX for player attackers, so the two offsets push in
        /// opposite directions.
        /// </summary>
        [Tooltip("敌方攻击冲刺的落点向左（朝玩家）额外偏移量；0 = 不偏移，值越大越贴近玩家")]
        public float enemyAttackOffsetX = 5f;              // 敌方冲向玩家的左侧落点额外偏移
        /// <summary>
        /// attackStandDistance is measured from the target along the line back toward the attacker,
        /// before the side offsets above are added.
        /// </summary>
        [Header("攻击冲刺（梦幻西游式：冲到目标面前打，打完跑回站位）")]
        [Tooltip("攻击者停在距目标多少单位的位置（贴脸距离）")]
        public float attackStandDistance = 1.5f;      // 攻击者停在距目标多少单位（贴脸）
        /// <summary>
        /// dashDuration is used for the dash in, the run back and the run back during a death.
        /// MoveTo clamps it to at least 0.01 s.
        /// </summary>
        [Tooltip("冲过去 / 跑回站位 的时长（秒），0.5 = 蓄力冲刺感")]
        public float dashDuration = 0.5f;            // 冲过去/跑回的时长（0.5=蓄力冲刺感）
        /// <summary>
        /// attackAnimTime is only used when the attacker has an animator; otherwise noAnimHitDelay
        /// below replaces it.
        /// </summary>
        [Tooltip("攻击动画播放时长（秒），等它播完再结算伤害")]
        public float attackAnimTime = 0.6f;          // 正常攻击动画播放时长，等它播完再结算伤害
        /// <summary>
        /// noAnimHitDelay is chosen in PerformAttack exactly when attacker.animator is null.
        /// </summary>
        [Tooltip("攻击方没有动画（如静态怪物）时，贴脸后到伤害结算的短停顿（秒）；避免目标受击慢半拍")]
        public float noAnimHitDelay = 0.2f;          // 仅「攻击者无动画」（静态怪物）时贴脸后的短停顿；避免目标受击慢半拍

        // 行动节奏：每个单位动作播完后停一会，别一连串挨打/挥杖
        [Header("行动节奏")]
        [Tooltip("每个单位动作播完后，等待多少秒下一个单位才开始行动")]
        public float actionGap = 0.8f;               // 每个单位动作播完后等多久才让下一个动

        // 受击特效（玩家/敌人全体通用一套）：
        // 包成一个临时物体，动画跑完 Destroy，不留残影。不用时留空即可。
        [Header("受击特效（玩家/敌人全体通用一套）")]
        [Tooltip("受击特效动画控制器（拖 VFX/粒子特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController hitEffectController;  // 拖「VFX/粒子特效.controller」。留空 = 不播
        /// <summary>
        /// hitEffectDuration is passed to Destroy as its delay, so the effect object lives for
        /// exactly this many seconds whatever the clip length.
        /// </summary>
        [Tooltip("受击特效播放时长（秒），播完自动销毁。素材实际 0.77 秒，别小于它否则播不完")]
        public float hitEffectDuration = 0.8f;      // 播完自动销毁（素材 0.77 秒，别小于它否则播不完）
        /// <summary>
        /// hitEffectOffsetY is added only to the y of the target body's position; x and z are
        /// unchanged.
        /// </summary>
        [Tooltip("受击特效上下偏移（世界单位）：特效出现在挨打者位置 + 此高度。特效出现在脚上的话就调大它")]
        public float hitEffectOffsetY;             // 特效出现在挨打者位置+此高度，偏在脚上就调大这个Y
        /// <summary>
        /// hitEffectOrder is written to SpriteRenderer.sortingOrder on the temporary object.
        /// </summary>
        [Tooltip("受击特效渲染层级：战斗单位都是 0，这里要比它们大才能盖在角色前面")]
        public int hitEffectOrder = 100;            // 渲染层级：战斗单位都是 0，这个要比它们大才盖在前面
        /// <summary>
        /// hitEffectScale becomes a uniform localScale on all three axes.
        /// </summary>
        [Tooltip("受击特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float hitEffectScale = 1f;          // 缩放：1=图片原始大小，嫌小调大

        // 回血特效（用药/治疗）：与受击特效同形（包成临时物体、动画跑完 Destroy、不留残影），单独一套参数，
        // 播在被治疗的单位身上。不用时这几项留空即可，不影响其他表现。
        [Header("回血特效（用药/治疗）")]
        [Tooltip("回血特效动画控制器（拖 VFX/加血特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController healEffectController;  // 拖「VFX/加血特效.controller」。留空 = 不播
        /// <summary>
        /// healEffectDuration is used by SpawnHealEffect only, which ExecuteUseItem calls whenever
        /// the item is not treated as a mana item.
        /// </summary>
        [Tooltip("回血特效播放时长（秒），播完自动销毁；素材实际 0.72 秒，别小于它否则播不完")]
        public float healEffectDuration = 0.8f;     // 播完自动销毁（素材 0.72 秒，别小于它否则播不完）
        /// <summary>
        /// healEffectOffsetY is added to the healed target's body y position.
        /// </summary>
        [Tooltip("回血特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float healEffectOffsetY;            // 出现在被治疗单位位置+此高度，偏在脚上就调大
        /// <summary>
        /// healEffectOrder is the sortingOrder for the heal effect.
        /// </summary>
        [Tooltip("回血特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int healEffectOrder = 100;
        /// <summary>
        /// healEffectScale is the uniform scale for the heal effect.
        /// </summary>
        [Tooltip("回血特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float healEffectScale = 1f;

        // 回蓝特效（药水恢复魔法，区别于回血特效）：与回血特效同一套播放工具，单独的素材/参数。
        // 不用时这几项留空即可。
        [Tooltip("回蓝特效动画控制器（拖 VFX/加蓝特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController manaEffectController;  // 拖「VFX/加蓝特效.controller」。留空 = 不播
        /// <summary>
        /// manaEffectDuration is used by SpawnManaEffect, which runs for items whose healAmount is
        /// 0 or less.
        /// </summary>
        [Tooltip("回蓝特效播放时长（秒），播完自动销毁； 按素材实际时长填，别小于它否则播不完")]
        public float manaEffectDuration = 0.8f;     // 播完自动销毁（按素材实际播放时长填，别小于它否则播不完）
        /// <summary>
        /// manaEffectOffsetY is added to the target's body y position.
        /// </summary>
        [Tooltip("回蓝特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float manaEffectOffsetY;            // 出现在被治疗单位位置+此高度，偏在脚上就调大
        /// <summary>
        /// manaEffectOrder is the sortingOrder for the mana effect.
        /// </summary>
        [Tooltip("回蓝特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int manaEffectOrder = 100;
        /// <summary>
        /// manaEffectScale is the uniform scale for the mana effect.
        /// </summary>
        [Tooltip("回蓝特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float manaEffectScale = 1f;

        // 施法特效（玩家放法术/用道具时，在施法者身上播一个光效，与受击/回血同一套播放工具），
        // **按角色分别配置**：3 个角色各拖各自的 `VFX/施法特效.controller` 到下面 3 槽之一
        // （角色1 ← `爆炸.controller`，角色2 ← `爆炸 (2).controller`，角色3 ← `爆炸 (3).controller`）。
        // 播时按施法者的 `characterId` 取对应槽：0 → 槽1（男孩），1 → 槽2（女孩），2 → 槽3（小孩）。
        // **敌方不使用**（没有关联玩家数据时 `SpawnCastEffect` 直接跳过）；时长按角色独立设，偏移/层级/缩放共用。
        [Header("施法特效（玩家放法术时出在自己身上，按角色各配一套；敌方暂不配）")]
        [Tooltip("角色1（男孩 characterId=0）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController1;  // 角色1（男孩 characterId=0）控制器：`爆炸.controller`
        /// <summary>
        /// castEffectController2 is picked when linkedPlayer.characterId is 1.
        /// </summary>
        [Tooltip("角色2（女孩 characterId=1）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController2;  // 角色2（女孩 characterId=1）控制器：`爆炸 (2).controller`
        /// <summary>
        /// castEffectController3 is picked when linkedPlayer.characterId is 2. Any id outside 0..2
        /// plays no cast effect.
        /// </summary>
        [Tooltip("角色3（小孩 characterId=2）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController3;  // 角色3（小孩 characterId=2）控制器：`爆炸 (3).controller`
        /// <summary>
        /// castEffectOffsetY is shared by all three slots.
        /// </summary>
        [Tooltip("施法特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float castEffectOffsetY;             // 出现在施法者位置+此高度，偏在脚上就调大
        /// <summary>
        /// castEffectDuration1 pairs with slot 1 (characterId 0).
        /// </summary>
        [Tooltip("角色1 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration1 = 0.8f;
        /// <summary>
        /// castEffectDuration2 pairs with slot 2 (characterId 1).
        /// </summary>
        [Tooltip("角色2 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration2 = 0.8f;
        /// <summary>
        /// castEffectDuration3 pairs with slot 3 (characterId 2).
        /// </summary>
        [Tooltip("角色3 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration3 = 0.8f;
        /// <summary>
        /// castEffectOrder is shared by all three slots.
        /// </summary>
        [Tooltip("施法特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int castEffectOrder = 100;
        /// <summary>
        /// castEffectScale is shared by all three slots.
        /// </summary>
        [Tooltip("施法特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float castEffectScale = 1f;          // 缩放：1=图片原始大小，嫌小调大

        // 死亡节奏：先播个受击动画再播死亡动画，中间留足时间给玩家看清"挨打→倒下"
        [Header("死亡节奏")]
        [Tooltip("血量为 0 时先播受击动画，这是受击动画的播放时长（秒），播完才播死亡动画。受击素材实际时长 1.07 秒，别小于它，否则受击没播完就被切走（画面跳变）")]
        public float hurtAnimTime = 1.07f;   // 血量为 0 时先播受击动画，这是它的时长（秒），播完才播死亡动画。
                                          // 受击素材实际时长 1.07 秒，别小于它，否则受击没播完就被切走（画面跳变）
        [Tooltip("死亡动画播放时长（秒），播完后再停 dieExtraDelay 秒才结束战斗返回地图。死亡素材实际时长 0.73 秒，等 0.8 保证完整播完")]
        public float dieAnimTime = 0.8f;     // 死亡动画播放时长（秒），播完后再停 dieExtraDelay 秒才结束战斗。
                                          // 死亡素材实际时长 0.73 秒，等 0.8 保证完整播完、不会切走时还在动
        [Tooltip("死亡动画播完后，再停多少秒才结束战斗返回地图")]
        public float dieExtraDelay = 0.2f;   // 死亡动画播完后，再停多少秒才结束战斗返回地图

        // ---------------------- 状态 ----------------------
        public List<BattleEntity> Players { get; private set; } = new List<BattleEntity>();  // 我方战斗单位（主角 + 跟随的英雄）
        /// <summary>
        /// Enemies is replaced wholesale by StartBattle; GetAlive filters it whenever targets or
        /// the turn order are needed.
        /// </summary>
        public List<BattleEntity> Enemies { get; private set; } = new List<BattleEntity>();   // 敌方战斗单位
        /// <summary>
        /// Phase moves through Start, PlayerTurn, Resolving and EnemyTurn during play, and becomes
        /// Victory, Defeat or Start when the battle ends. Each change is followed by
        /// OnPhaseChanged.
        /// </summary>
        public BattlePhase Phase { get; private set; } = BattlePhase.Idle;                    // 当前阶段（驱动 HUD 指令菜单显隐）
        /// <summary>
        /// MonsterData is only read here for the opening log line; each enemy's own monsterData
        /// drives its skills.
        /// </summary>
        public MonsterData MonsterData { get; set; } // 当前敌人的数据（胜利奖励等）

        // 新回合制状态：指令阶段逐个收指令，下完再统一按速度结算
        private readonly List<BattleEntity> commandQueue = new List<BattleEntity>();
        /// <summary>
        /// pendingCommands holds at most one command per unit for the current turn. It is cleared
        /// at the start of each CommandPhase and read by ApplyDefendCommands and
        /// ExecutePlayerCommand.
        /// </summary>
        private readonly Dictionary<BattleEntity, BattleCommand> pendingCommands = new Dictionary<BattleEntity, BattleCommand>();
        /// <summary>
        /// selectedItemSlot is -1 when no item is being targeted. PlayerSelectItemTarget sets it,
        /// ConfirmItemTarget reads it, and CancelItemSelection resets it.
        /// </summary>
        private int selectedItemSlot = -1;

        /// <summary>
        /// battleEnded is set only by EndBattle and never cleared here. Update, every coroutine
        /// loop and every input entry stop once it is true.
        /// </summary>
        private bool battleEnded;
        /// <summary>
        /// currentActor is also reassigned by ExecutePlayerCommand during resolution; input is
        /// still blocked then because CanIssueCommand also requires waitingForCommand.
        /// </summary>
        private BattleEntity currentActor;  // 当前指令目标（整队共享倒计时中还在等指令的那个我方单位）
        private int commandIndex;           // commandQueue 中当前等指令的下标
        /// <summary>
        /// waitingForCommand is set true by CommandPhase for each unit and set false by
        /// SubmitCommand or by the timeout in Update, which releases CommandPhase's inner wait.
        /// </summary>
        private bool waitingForCommand;     // 是否正在等本轮"轮到的那个我方单位"下指令
        /// <summary>
        /// commandTimer is set once per turn and is not reset between units, so time one unit
        /// spends choosing shortens the time left for the others.
        /// </summary>
        private float commandTimer;         // 整队共享倒计时的当前余量（秒），归零自动填未下指令单位
        private BattleEntity commandingUnit; // 正在下指令的那个我方单位（跟随 waitingForCommand 流转）
        /// <summary>
        /// selectingItemTarget changes how OnUnitClicked treats clicks. It is entered by
        /// PlayerSelectItemTarget and left by ConfirmItemTarget or CancelItemSelection.
        /// </summary>
        private bool selectingItemTarget;    // 正在为【道具】挑目标（指令菜单的道具子菜单里选了道具，等玩家点一个我方单位）

        // ---------------------- 事件（驱动AI表现/UI）----------------------
        public event System.Action<BattlePhase> OnPhaseChanged;
        /// <summary>
        /// OnLog receives every message passed to Log, after it is written to the Unity console.
        /// </summary>
        public event System.Action<string> OnLog;                       // 战斗日志转发
        /// <summary>
        /// OnTurnTimer is clamped to zero or more, and is sent 0 when command collection or a turn
        /// finishes.
        /// </summary>
        public event System.Action<float> OnTurnTimer;                  // 玩家回合倒计时剩余秒数（只在玩家操作阶段发）
        /// <summary>
        /// OnPlayerTurnStart fires once for each party member as their turn to command begins, not
        /// once per round.
        /// </summary>
        public event System.Action OnPlayerTurnStart;                   // 轮到玩家下指令（用来播"选择指令"的动作和音效）
        /// <summary>
        /// OnDamageDealt carries the value TakeDamage returned, not the raw damage before defence.
        /// </summary>
        public event System.Action<BattleEntity, int, bool> OnDamageDealt; // 造成伤害（目标, 数值, 是否暴击），驱动AI受击动画/详细伤害数字
        /// <summary>
        /// OnRecovered fires only when the amount restored is above zero; the bool is true for a
        /// mana item.
        /// </summary>
        public event System.Action<BattleEntity, int, bool> OnRecovered;   // 恢复（目标, 数值, 是否魔法）——用药恢复，别于 OnDamageDealt；驱动 HUD 绿色增量浮字
        /// <summary>
        /// OnItemSelectionChanged fires only on real changes, because CancelItemSelection returns
        /// early when no selection is active.
        /// </summary>
        public event System.Action<bool> OnItemSelectionChanged;        // 道具选目标态切换（true=进入选目标，false=退出）；HUD 据此收/恢复指令菜单

        /// <summary>
        /// IsSelectingItemTarget lets the HUD read the item-targeting state without changing it.
        /// </summary>
        public bool IsSelectingItemTarget => selectingItemTarget;

        /// <summary>
        /// Update does two per-frame jobs during command collection: it drops an item-target
        /// selection that can no longer be submitted, and it runs down the shared countdown.
        /// </summary>
        private void Update()
        {
            // Once the battle has ended, the countdown and the selection clean-up stop for good.
            if (battleEnded) return;

            // 道具选目标态：指令面板已收，这里兜住两类意外，免得「卡死玩家、什么操作都没反应」：
            // ① 这次下指令的机会被别的东西占走了（轮到下一个我方单位等指令 / 一回合结算中）→ 直接退掉选目标态；
            // ② 整队倒计时到了 → 强制结束，剩下的交给超时兜底去填。
            if (selectingItemTarget && !CanIssueCommand())
                CancelItemSelection();

            // 等待玩家指令阶段：倒计时跑完还没下指令的我方单位自动普通攻击随机敌人（战斗不再永等玩家）
            if (waitingForCommand)
            {
                // The countdown only runs while a unit is waiting. The single frame between one
                // unit submitting and the next starting is not counted.
                commandTimer -= Time.deltaTime;
                // The HUD never sees a negative value even when a frame overshoots zero.
                OnTurnTimer?.Invoke(Mathf.Max(0f, commandTimer));
                if (commandTimer <= 0f)
                {
                    CancelItemSelection();
                    Log("指令时间到！未选择的我方单位自动普通攻击。");
                    // Example: with three queued units and the timer expiring while the second
                    // waits (commandIndex 1), units 1 and 2 get Attack commands. commandIndex then
                    // becomes 3, CommandPhase increments it to 4, and its loop ends.
                    AutoFillRemainingCommands();
                    commandIndex = commandQueue.Count; // 把还没下指令的我方单位全部自动填完（循环结束）
                    waitingForCommand = false;                 // 解锁（防玩家正好此时也点指令，循环条件兜底）
                }
            }
        }

        // ===== 对外：开始战斗 =====
        public void StartBattle(List<BattleEntity> players, List<BattleEntity> enemies, MonsterData monsterData)
        {
            // The caller's lists are stored as they are, not copied, so units added or removed by
            // the caller later are seen here too.
            Players = players;
            Enemies = enemies;
            MonsterData = monsterData;
            StartCoroutine(BattleFlow());
        }

        private IEnumerator BattleFlow()
        {
            // 进场
            Phase = BattlePhase.Start;
            OnPhaseChanged?.Invoke(Phase);
            Log($"战斗开始！{(MonsterData != null ? MonsterData.monsterName : "敌人")} 出现了！");
            // A fixed half-second pause after the opening log line before the first turn.
            yield return new WaitForSeconds(0.5f);

            // Turns repeat until EndBattle sets battleEnded, whether through victory, defeat or a
            // successful flee.
            while (!battleEnded)
            {
                yield return StartCoroutine(RunTurn());
                if (battleEnded) yield break;
            }
        }

        // 一个新回合：指令阶段收齐指令 -> 结算阶段按速度快慢行动 -> 回合结束清状态
        private IEnumerator RunTurn()
        {
            // ① 指令阶段
            var order = GetTurnOrder();
            // The order is fixed once per turn from the units alive at this point; units that die
            // later stay in it and are skipped at their slot.
            Log("本回合行动顺序（按速度）：");
            foreach (var e in order) Log($"  {e.displayName}（速度 {e.speed}）");
            yield return new WaitForSeconds(0.3f);

            // CommandPhase returns once every queued party member has a command or the countdown
            // has filled them in.
            yield return StartCoroutine(CommandPhase(order));
            if (battleEnded) yield break;

            // ② 结算阶段：停止收指令，按速度依次执行已选指令；敌方行动时间不变
            Phase = BattlePhase.Resolving;
            OnPhaseChanged?.Invoke(Phase);        // 指令菜单隐藏，进入演出阶段
            Log("指令已全部下达，开始按速度结算！");
            yield return new WaitForSeconds(0.2f);
            // Defend is applied before the loop, so a defending unit is protected even against
            // enemies faster than itself.
            ApplyDefendCommands(order);           // 防御必须抢在本回合敌人行动前生效

            foreach (var unit in order)
            {
                if (battleEnded) yield break;
                // A unit killed earlier in this turn still costs a 0.3 s pause and a log line, but
                // gets no actionGap.
                if (!unit.IsAlive)
                {
                    Log($"{unit.displayName} 已倒下，本回合无法行动。");
                    yield return new WaitForSeconds(0.3f);
                    continue;
                }

                // Player units replay the command stored for them; enemies choose their target and
                // skill only now, at their slot.
                if (unit.side == BattleSide.Player)
                    yield return StartCoroutine(ExecutePlayerCommand(unit));
                else
                    yield return StartCoroutine(EnemyAct(unit));

                if (battleEnded) yield break;
                // actionGap follows every living unit's action, including the last one of the
                // turn.
                yield return new WaitForSeconds(actionGap);
            }

            // ③ 回合结束：清除本回合临时状态（防御等）
            foreach (var e in order) e.EndTurn();
            // EndTurn on every unit in the order clears turn state such as defending. This line
            // then tells the HUD the countdown is over.
            OnTurnTimer?.Invoke(0f);
        }

        // 本回合按速度先后逐个收指令（HUD显示"轮到谁下指令"）；整队共享 `turnTimeLimit` 倒计时，归零未选者自动普攻。
        private IEnumerator CommandPhase(List<BattleEntity> order)
        {
            // Only living party members are queued, in the speed order, so the fastest party
            // member commands first.
            commandQueue.Clear();
            foreach (var unit in order)
                if (unit.side == BattleSide.Player && unit.IsAlive)
                    commandQueue.Add(unit);

            pendingCommands.Clear();
            commandIndex = 0;
            // With no living party member there is nothing to collect and the turn resolves
            // directly.
            if (commandQueue.Count == 0) yield break;

            // The whole party shares this single budget, e.g. 30 s for all three members together.
            commandTimer = turnTimeLimit;          // 进指令阶段起算 N 秒整队共享
            Phase = BattlePhase.PlayerTurn;
            OnPhaseChanged?.Invoke(Phase);        // HUD 显示指令菜单
            OnTurnTimer?.Invoke(commandTimer);
            Log($"请下达指令（倒计时 {Mathf.CeilToInt(commandTimer)} 秒）：攻击敌方 / 防御 / 逃跑 / 使用道具。");

            // The loop also ends when the timeout in Update pushes commandIndex past the queue.
            while (commandIndex < commandQueue.Count && !battleEnded)
            {
                var unit = commandQueue[commandIndex];
                commandingUnit = unit;            // 这一轮正在下指令的英雄
                currentActor = unit;              // 下面几个指令入口都靠它定位"当前正在下指令"的那个单位
                waitingForCommand = true;         // 本循环只等这一个单位，返回后切换到下一个、不关 HUD
                OnPlayerTurnStart?.Invoke();      // 每轮到一个单位都播"选择指令"的动作和音效
                Log($"轮到 {unit.displayName}（速度 {unit.speed}）下达指令。");
                // Polls once per frame; SubmitCommand, the timeout or the end of the battle breaks
                // the wait.
                while (waitingForCommand && !battleEnded)
                {
                    yield return null;             // 等玩家点指令按钮，或整体倒计时归零超时
                }
                if (battleEnded) break;
                // After a timeout this takes commandIndex one past Count, which still ends the
                // outer loop.
                commandIndex++;
            }

            // Clearing the flags here means late button presses fail CanIssueCommand during
            // resolution.
            waitingForCommand = false;
            commandingUnit = null;
            if (!battleEnded) OnTurnTimer?.Invoke(0f);
        }

        /// <summary>
        /// CanIssueCommand allows input only while a unit is waiting and that unit has no stored
        /// command yet, so a second click in the same frame is ignored.
        /// </summary>
        private bool CanIssueCommand()
        {
            if (battleEnded || !waitingForCommand || currentActor == null) return false;
            return !pendingCommands.ContainsKey(currentActor);
        }

        /// <summary>
        /// SubmitCommand overwrites any earlier command for the actor. Clearing waitingForCommand
        /// lets CommandPhase move to the next unit on its next frame.
        /// </summary>
        private void SubmitCommand(BattleCommand cmd)
        {
            pendingCommands[cmd.actor] = cmd;
            waitingForCommand = false;
            Log($"{cmd.actor.displayName} 已选择：{cmd.Describe()}");
        }

        /// <summary>
        /// AutoFillRemainingCommands skips units that already chose. Each other unit gets an Attack
        /// on a random living enemy, which may be null when none are left.
        /// </summary>
        private void AutoFillRemainingCommands()
        {
            for (var i = commandIndex; i < commandQueue.Count; i++)
            {
                var unit = commandQueue[i];
                if (pendingCommands.ContainsKey(unit)) continue;
                var target = PickRandomAliveEnemy();
                pendingCommands[unit] = new BattleCommand(unit, BattleCommandType.Attack, target, -1);
                Log($"{unit.displayName} 超时未选择，自动攻击{(target != null ? target.displayName : "（没有可打的目标）")}！");
            }
        }

        /// <summary>
        /// Returns null for an empty list; otherwise Random.Range with an int upper bound, which
        /// excludes that bound, gives a valid index.
        /// </summary>
        private BattleEntity PickRandomAliveEnemy()
        {
            var alive = GetAlive(Enemies);
            return alive.Count == 0 ? null : alive[Random.Range(0, alive.Count)];
        }

        /// <summary>
        /// ApplyDefendCommands skips dead units and any unit whose stored command is not Defend.
        /// </summary>
        private void ApplyDefendCommands(List<BattleEntity> order)
        {
            foreach (var unit in order)
            {
                if (unit.side != BattleSide.Player || !unit.IsAlive) continue;
                if (!pendingCommands.TryGetValue(unit, out var cmd) || cmd == null || cmd.type != BattleCommandType.Defend) continue;
                unit.Defend();
                Log($"{unit.displayName} 进入防御，本回合受伤减半！");
            }
        }

        // 玩家回合按已下指令执行；没有指令时保底随机攻击，避免战斗卡住。
        private IEnumerator ExecutePlayerCommand(BattleEntity unit)
        {
            // currentActor is pointed at the acting unit here as well, so it tracks whoever is
            // resolving.
            currentActor = unit;
            // A missing command falls back to a normal attack on a random enemy. The unit does
            // nothing only if no enemy is alive.
            if (!pendingCommands.TryGetValue(unit, out var cmd) || cmd == null)
            {
                var target = PickRandomAliveEnemy();
                if (target == null) yield break;
                Log($"{unit.displayName} 没有指令，自动攻击 {target.displayName}！");
                yield return StartCoroutine(PerformAttack(unit, target, playerNormalSkillName, 1f, false));
                yield break;
            }

            // Defend has no case: its effect was already applied by ApplyDefendCommands, so a
            // defender just gets the action gap.
            switch (cmd.type)
            {
                case BattleCommandType.Attack:
                    // A stored target that has died since the command was given is replaced by a
                    // random living enemy, and the switch is logged.
                    var targetEnemy = cmd.target != null && cmd.target.IsAlive ? cmd.target : PickRandomAliveEnemy();
                    if (targetEnemy == null) yield break;
                    if (targetEnemy != cmd.target) Log($"{unit.displayName} 原定目标已倒下，改为攻击 {targetEnemy.displayName}！");
                    yield return StartCoroutine(PerformAttack(unit, targetEnemy, playerNormalSkillName, 1f, false));
                    break;
                case BattleCommandType.Flee:
                    yield return StartCoroutine(PerformFlee(unit));
                    break;
                case BattleCommandType.UseItem:
                    yield return StartCoroutine(ExecuteUseItem(unit, cmd.bagSlot, cmd.target));
                    break;
            }
        }

        private IEnumerator PerformFlee(BattleEntity unit)
        {
            // 逃跑音效在这里播：逃跑可能成功也可能失败，所以音效和成败无关
            if (AudioManager.Instance != null) AudioManager.Instance.PlayFleeSound();

            // The roll happens at resolution time. Example: with rate 0.5, a roll of 0.42 escapes
            // and 0.61 fails.
            if (Random.value <= fleeSuccessRate)
            {
                Log($"{unit.displayName} 逃跑成功！脱离了战斗！");
                unit.animator?.Play(BattleAction.Flee);
                yield return new WaitForSeconds(fleeAnimTime);
                // EndBattle sets battleEnded, so RunTurn stops right after this coroutine returns.
                EndBattle(BattleEndReason.Flee);
            }
            else
            {
                // A failed escape costs the unit its action for this turn and returns at once.
                Log($"{unit.displayName} 逃跑失败！白白浪费了一个回合！");
                unit.animator?.Play(BattleAction.Flee);
            }
        }

        // ===== 敌方行动：AI自动选目标+选技能 =====
        private IEnumerator EnemyAct(BattleEntity enemy)
        {
            // Phase switches to EnemyTurn for each enemy action, and the HUD is notified.
            Phase = BattlePhase.EnemyTurn;
            OnPhaseChanged?.Invoke(Phase);

            var alive = GetAlive(Players);
            if (alive.Count == 0) yield break;

            // 目标：随机选存活的我方单位
            var target = alive[Random.Range(0, alive.Count)];

            // 技能：概率选法术，否则普攻
            var mData = enemy.monsterData;
            // Example: magicChance 0.3 means a roll of 0.3 or less casts the magic skill. Without
            // monster data the enemy always uses a normal attack.
            bool useMagic = mData != null && Random.value <= mData.magicChance;
            // Skill name falls back to "攻击" when the enemy has no monster data.
            string skillName = useMagic && mData != null ? mData.magicSkillName : (mData != null ? mData.normalSkillName : "攻击");
            float multiplier = useMagic && mData != null ? mData.magicMultiplier : 1f;

            // isEnemy true makes the attacker face the target and shifts its dash point toward the
            // party side.
            yield return StartCoroutine(PerformAttack(enemy, target, skillName, multiplier, true, useMagic));
        }

        // ===== 速度排序 =====
        // 按速度降序排（快的先动——回合制常规）：速度高者先手。
        private List<BattleEntity> GetTurnOrder()
        {
            // GetTurnOrder holds living party members and enemies together; dead units are left
            // out at build time.
            var all = new List<BattleEntity>();
            all.AddRange(GetAlive(Players));
            all.AddRange(GetAlive(Enemies));
            // Sorts by speed, highest first, e.g. speeds 12, 8, 15 become 15, 12, 8. List.Sort is
            // not stable, so units with equal speed have no fixed order.
            all.Sort((a, b) => b.speed.CompareTo(a.speed));
            return all;
        }

        // ================= 外部接口：供HUD调用 =================

        // 点中一个单位：
        //   - 道具选目标态下：点我方单位 → 用道具，点敌方单位 → 忽略（仍留在选目标态）
        //   - 否则：只有点中敌方才当作「攻击目标」
        // 战斗结束后凡是点击都忽略。
        public void OnUnitClicked(BattleEntity clicked)
        {
            // Clicks after the battle ends, or with no unit, are dropped.
            if (battleEnded || clicked == null) return;
            // While an item target is being chosen, only party members are accepted; enemy clicks
            // leave the selection open.
            if (selectingItemTarget)
            {
                if (clicked.side == BattleSide.Player)
                    ConfirmItemTarget(clicked);
                // 点敌方时不退出选目标态 —— 道具只能用在我方身上
                return;
            }
            // Outside item targeting, clicks on party members do nothing.
            if (clicked.side == BattleSide.Enemy)
                PlayerAttack(clicked);
        }

        // 【玩家攻击】：由玩家点击目标触发（UI调用）
        public void PlayerAttack(BattleEntity target)
        {
            // PlayerAttack stores an Attack only for a living enemy, and only while the current
            // unit can still command.
            if (!CanIssueCommand()) return;
            if (target == null || !target.IsAlive) return;
            if (target.side != BattleSide.Enemy) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Attack, target, -1));
        }

        // 【防御】指令按钮：本回合受伤减半（结算阶段抢在敌人行动前生效）
        public void PlayerDefend()
        {
            // Any open item selection is closed before the defend command, so the item menu cannot
            // stay open after a different choice.
            CancelItemSelection();
            if (!CanIssueCommand()) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Defend, null, -1));
        }

        // 【逃跑】指令按钮：成败在结算阶段判定
        public void PlayerFlee()
        {
            // The same as Defend: close item targeting first, then record the command if allowed.
            CancelItemSelection();
            if (!CanIssueCommand()) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Flee, null, -1));
        }

        // 由格子按钮调用：玩家在道具的子菜单里点了某个药，进入「等一个我方单位」的选目标态；
        // 这一步本身【不】扣道具（要等点了人才算数），点中我方单位后 `ConfirmItemTarget` 才记下指令。
        public bool PlayerSelectItemTarget(int bagSlot)
        {
            // Refused outside the command window or after this unit has already chosen.
            if (!CanIssueCommand()) return false;

            var p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (p == null) return false;

            // The slot must hold at least one item; an empty slot returns false without entering
            // targeting.
            var bagItem = p.GetBagItem(bagSlot);
            if (bagItem == null || bagItem.count <= 0) return false;

            var data = ItemData.FindById(bagItem.itemId);
            if (data == null) return false;

            // 非医药类：战斗里没意义，点了等于白选人 —— 直接挡掉
            if (data.healAmount <= 0 && data.manaAmount <= 0)
            {
                Log($"【{data.itemName}】在战斗中无法使用。");
                return false;
            }

            // Nothing is taken from the bag here; the slot is only remembered until a target is
            // clicked.
            selectedItemSlot = bagSlot;
            selectingItemTarget = true;
            OnItemSelectionChanged?.Invoke(true);
            Log($"已选择【{data.itemName}】，请点击我方目标（右键取消）。");
            return true;
        }

        // 玩家点到我方单位 → 记一条「这一局要用什么药、对谁用」的指令式记录（不改状态），
        // 与战斗里其它单位一样等到全队下完指令、按速度排序后再统一结算（扣道具 + 恢复生命/法力）。
        private void ConfirmItemTarget(BattleEntity target)
        {
            // ConfirmItemTarget accepts only a party member, and only while targeting is active.
            if (!selectingItemTarget) return;
            if (target == null || target.side != BattleSide.Player) return;

            // The slot is copied before CancelItemSelection resets selectedItemSlot to -1.
            var slot = selectedItemSlot;
            CancelItemSelection(); // 锁定药剂格，之后只收下这条指令即可
            // The target and slot are fixed now; bag and health are changed only when
            // ExecuteUseItem runs in the resolution phase.
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.UseItem, target, slot));
        }

        // 退出道具选目标态（右键、或外部强制关闭时调用）
        public void CancelItemSelection()
        {
            // Returning early when nothing is selected keeps OnItemSelectionChanged from firing
            // without a real change.
            if (!selectingItemTarget) return;
            selectingItemTarget = false;
            selectedItemSlot = -1;
            OnItemSelectionChanged?.Invoke(false);
        }

        // 指令结算时执行道具：扣当前这一条（药剂数量减 1）、对已锁定目标恢复数值、演出。
        // 目标已死或数值已满也照样耗掉这一瓶。恢复走 OnRecovered，与 OnDamageDealt 分流。
        private IEnumerator ExecuteUseItem(BattleEntity unit, int bagSlot, BattleEntity target)
        {
            // ExecuteUseItem re-reads the bag at resolution time, because the slot recorded during
            // command collection may have changed since.
            var p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (p == null) yield break;

            var bagItem = p.GetBagItem(bagSlot);
            // An emptied slot means no item is used and no animation plays.
            if (bagItem == null || bagItem.count <= 0)
            {
                Log($"{unit.displayName} 想用的道具已经没有了。");
                yield break;
            }

            var data = ItemData.FindById(bagItem.itemId);
            if (data == null) yield break;
            if (target == null) yield break;

            int healed = 0;
            // Any item without a positive healAmount is treated as a mana item; an item with both
            // amounts only heals.
            bool isMana = data.healAmount <= 0;
            // A dead target still uses up the item (the count is decreased below) but restores
            // nothing.
            if (!target.IsAlive)
            {
                Log($"{unit.displayName} 对倒下的 {target.displayName} 使用了【{data.itemName}】，白喝了。");
            }
            else if (data.healAmount > 0)
            {
                // Heal returns what was actually restored, so a full target gives 0 and is logged
                // as wasted.
                healed = target.Heal(data.healAmount);
                if (healed > 0) Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，生命 +{healed}！");
                else Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，生命已满，白喝了。");
            }
            else
            {
                // 魔法药作用于存档里的法力池，所以写回 PlayerData.currentMp 并按前后差报多少
                var player = target.linkedPlayer;
                if (player == null)
                {
                    Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，对方没有法力，白喝了。");
                }
                else
                {
                    int before = player.currentMp;
                    // Example: currentMp 30, MaxMp 50, manaAmount 40 → min(50, 70) = 50, so healed
                    // = 20.
                    player.currentMp = Mathf.Min(player.MaxMp, player.currentMp + data.manaAmount);
                    healed = player.currentMp - before;
                    if (healed > 0) Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，魔法 +{healed}！");
                    else Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，魔法已满，白喝了。");
                }
            }

            // One item is consumed in every branch that gets this far, and a slot reaching zero is
            // cleared.
            bagItem.count--;
            if (bagItem.count <= 0) p.ClearBagSlot(bagSlot);

            // The HUD number appears only when something was actually restored.
            if (healed > 0) OnRecovered?.Invoke(target, healed, isMana);

            // 演出：用药人播一下施法动作（攻击者+施法特效），被治疗单位播回血/回蓝特效
            unit.animator?.Play(BattleAction.Skill);
            PlaySfx(unit, BattleSfxType.Cast);       // 施法人音效
            SpawnCastEffect(unit);                   // 施法特效按角色取槽
            // The mana or heal effect plays even when nothing was restored.
            if (isMana) SpawnManaEffect(target); else SpawnHealEffect(target);

            // The user holds the skill pose for itemAnimTime before its facing and Idle animation
            // are restored.
            yield return new WaitForSeconds(itemAnimTime);
            RestoreFacing(unit); // 顺手掰回默认朝向
            unit.animator?.Play(BattleAction.Idle);
            // 不调 CheckResult：使用道具不会结束战斗。
        }

        // 单次攻击：冲到目标面前 → 打 → 受伤 → 跑回原站位
        private IEnumerator PerformAttack(BattleEntity attacker, BattleEntity target,
            string skillName, float powerMultiplier, bool isEnemy, bool isMagic = false)
        {
            // startPos is the saved originPos when the unit has a body and it is not the zero
            // vector, otherwise the body's current position, and the zero vector with no body.
            var startPos = attacker.body != null && attacker.originPos != Vector3.zero
                ? attacker.originPos
                : (attacker.body != null ? attacker.body.transform.position : Vector3.zero);

            // 敌方原始动画朝左（攻击我方）：冲过去/攻击前先左翻
            if (isEnemy) FaceTarget(attacker, target);

            // ---- 冲向目标 ----
            if (attacker.body != null && target.body != null)
            {
                // GetAttackStandPos gives the point near the target; the side offset is then
                // applied to x only.
                var attackPos = GetAttackStandPos(attacker, target);
                // 给冲向目标的落点做个偏移：玩家的落点向右（朝敌方）偏、敌方的落点向左（朝玩家）偏
                if (!isEnemy) attackPos.x += playerAttackOffsetX;
                else attackPos.x -= enemyAttackOffsetX;
                // Units without a body, or attacking a target without a body, skip the dash and
                // strike from where they stand.
                yield return StartCoroutine(MoveTo(attacker, attackPos, dashDuration));
            }

            // ---- 打（播放对应攻击动画）----
            attacker.animator?.Play(isMagic ? BattleAction.Skill : BattleAction.Attack);
            // SpawnCastEffect returns early for units without a linked player, so enemy magic
            // shows no cast effect.
            if (isMagic) SpawnCastEffect(attacker);   // 施法特效在施法者身上（与受击/回血同一套，跟随施法动作同帧出现）
            Log($"{attacker.displayName} 使用了【{skillName}】！");
            PlaySfx(attacker, BattleSfxType.Shout);   // 喊叫（随攻击，不等结果）
            PlaySfx(attacker, isMagic ? BattleSfxType.Cast : BattleSfxType.Hit); // 打击 / 施法连续音
            // 单独「攻击」动作时长（独立参数：只管「攻击」，不管移动冲刺跟后面受击延迟）。
            // 找不到 Animator = 这个单位没攻击动画（如静态怪物）→ 只短停一下再结算伤害避免目标慢半拍。
            var attackTime = attacker.animator != null ? attackAnimTime : noAnimHitDelay;
            // The damage is applied only after the attack animation time, or after the short
            // fallback delay for units without an animator.
            yield return new WaitForSeconds(attackTime);

            // ---- 伤害结算 ----
            // 暴击：概率 = 攻击者 critChance，暴击伤害 ×2
            if (target.IsAlive)
            {
                // A critChance of 0 or less never crits; otherwise Random.value ≤ critChance.
                bool isCrit = attacker.critChance > 0f && Random.value <= attacker.critChance;
                var critMultiplier = isCrit ? 2f : 1f;
                // Example: attack 40, multiplier 1.5, crit ×2 → 40 × 1.5 × 2 = 120. The result is
                // rounded to the nearest int.
                var damage = Mathf.RoundToInt(attacker.attack * powerMultiplier * critMultiplier);
                // TakeDamage's return value is what gets logged and reported, not the raw damage
                // computed above.
                int dealt = target.TakeDamage(damage, isMagic);

                string critTxt = isCrit ? "（暴击！）" : "";
                // The defence tag is read after damage, from the target's isDefending flag set by
                // ApplyDefendCommands.
                string defTxt = target.isDefending ? "（防御减伤）" : "";
                Log($"{target.displayName} 受到 {dealt} 点伤害！{critTxt}{defTxt}");
                PlaySfx(target, BattleSfxType.Hurt); // 挨打音效由挨打者发出

                // 受击特效：挨打者身上播一个光效
                SpawnHitEffect(target);

                // A target already dead when the strike lands gets no damage, sound or event, but
                // still passes through the death branch below.
                OnDamageDealt?.Invoke(target, dealt, isCrit);
            }

            // 死亡单位：先播受击，再播死亡动画，同时攻击者跑回站位（见 WaitHurtThenDie）；
            // 存活单位：稍等片刻后攻击者跑回原站位。
            if (!target.IsAlive)
            {
                Log($"{target.displayName} 倒下了！");
                // The run back to startPos happens inside WaitHurtThenDie, alongside the death
                // animation.
                yield return StartCoroutine(WaitHurtThenDie(target, attacker, startPos));
            }
            else
            {
                // 受击后等一小段再跑回（给观众一瞬反应时间，梦幻式）
                yield return new WaitForSeconds(0.4f);
                // Without a body there is nowhere to run back to, so only the 0.4 s pause happens.
                if (attacker.body != null)
                    yield return StartCoroutine(MoveTo(attacker, startPos, dashDuration));
            }

            // Facing and Idle are restored after both branches, so an enemy that faced left turns
            // back.
            RestoreFacing(attacker);
            attacker.animator?.Play(BattleAction.Idle);

            // Every attack ends by checking whether either side is wiped out.
            CheckResult();
        }

        // 死亡单位：先等受击动画时长，再播死亡动画；
        // 死亡动画播放期间攻击者跑回原站位；死亡动画播完后再停 dieExtraDelay 秒才返回。
        private IEnumerator WaitHurtThenDie(BattleEntity dead, BattleEntity attacker, Vector3 returnPos)
        {
            // 第一步：等受击动画播完才播死亡动画
            yield return new WaitForSeconds(hurtAnimTime);
            // The Die animation only starts after the full hurtAnimTime.
            dead.animator?.Play(BattleAction.Die);
            PlaySfx(dead, BattleSfxType.Die); // 死亡專属音效

            // 死亡动画播放期间：攻击者同时跑回原站位
            Coroutine backRoutine = null;
            // The return run starts together with the death wait, so on defaults (0.5 s run, 0.8 s
            // death) it ends before the death animation.
            if (attacker.body != null)
                backRoutine = StartCoroutine(MoveTo(attacker, returnPos, dashDuration));

            yield return new WaitForSeconds(dieAnimTime);
            // If the run back is longer than dieAnimTime, the coroutine waits for it to finish as
            // well.
            if (backRoutine != null) yield return backRoutine;

            // Default total: 1.07 + 0.8 + 0.2 = 2.07 s from the killing blow until the attacker's
            // routine goes on.
            yield return new WaitForSeconds(dieExtraDelay);
        }

        // 将单位本体平滑挪到目标位置
        private IEnumerator MoveTo(BattleEntity entity, Vector3 dest, float duration)
        {
            // MoveTo does nothing for units without a body.
            if (entity.body == null) yield break;
            var tr = entity.body.transform;
            var from = tr.position;
            float progress = 0f;
            while (progress < 1f)
            {
                // Progress is based on elapsed time, e.g. 0.5 s at 60 fps takes about 30 frames.
                // The 0.01 minimum prevents division by zero.
                progress += Time.deltaTime / Mathf.Max(0.01f, duration);
                // SmoothStep eases in and out between the start point and dest.
                tr.position = Vector3.Lerp(from, dest, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress)));
                yield return null;
            }
            // The final assignment places the unit exactly on dest whatever the frame timing.
            tr.position = dest;
        }

        // 冲向目标时的站位：沿「原站位→目标」方向，落在目标面前 attackStandDistance 处（横向贴近，不改高度）
        private Vector3 GetAttackStandPos(BattleEntity attacker, BattleEntity target)
        {
            var tpos = target.body.transform.position;
            // The direction points from the target back toward the attacker, with z removed, so
            // the stand point is on the attacker's side.
            var dir = attacker.body.transform.position - tpos;
            dir.z = 0f;
            // If both units are at the same spot, the direction falls back to +x to avoid
            // normalizing a zero vector.
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.right;
            // Example: target (4,0), attacker (-4,0), distance 1.5 → (4,0) + (-1,0) × 1.5 =
            // (2.5,0).
            return tpos + dir.normalized * attackStandDistance;
        }

        // 打击前：敌方朝左（攻击我方）翻转。攻击者是敌方、挥向左方时调用。
        private void FaceTarget(BattleEntity attacker, BattleEntity target)
        {
            // FaceTarget needs a sprite and both bodies; otherwise the sprite is left as it is.
            if (attacker.sprite == null || attacker.body == null || target.body == null) return;
            float dirX = target.body.transform.position.x - attacker.body.transform.position.x;
            // The sprite is flipped only when the target lies to the left; otherwise flipX is
            // cleared.
            attacker.sprite.flipX = dirX < 0; // 目标在左侧 → 翻转朝左
        }

        // 跑回站位时恢复默认朝向
        private void RestoreFacing(BattleEntity attacker)
        {
            // RestoreFacing returns to the unit's own defaultFlipX, not to a fixed value.
            if (attacker.sprite != null) attacker.sprite.flipX = attacker.defaultFlipX;
        }

        // ===== 结果判定 =====
        private void CheckResult()
        {
            // Once a flee or an earlier result has ended the battle, later checks do nothing.
            if (battleEnded) return;
            bool enemiesDead = GetAlive(Enemies).Count == 0;
            bool playersDead = GetAlive(Players).Count == 0;

            // Enemies are checked first, so if both sides were empty the result would be Victory.
            if (enemiesDead)
            {
                EndBattle(BattleEndReason.Victory);
                return;
            }
            if (playersDead)
            {
                EndBattle(BattleEndReason.Defeat);
                return;
            }
        }

        private void EndBattle(BattleEndReason reason)
        {
            // The guard makes EndBattle run only once, even when both flee and CheckResult reach
            // it.
            if (battleEnded) return;
            battleEnded = true;

            // Clears any half-finished item targeting so the HUD restores its menu.
            CancelItemSelection(); // 战斗一结束，道具选目标态跟着收掉（兜住「选到一半就判负」这类情况）

            switch (reason)
            {
                case BattleEndReason.Victory:
                    Phase = BattlePhase.Victory;
                    Log("战斗胜利！");
                    break;
                case BattleEndReason.Defeat:
                    Phase = BattlePhase.Defeat;
                    Log("战斗失败...");
                    break;
                case BattleEndReason.Flee:
                    // 逃跑成功也可以视为"战斗中断"，但表现上不像赢也不像输
                    Phase = BattlePhase.Start;
                    Log("成功脱离战斗，返回地图...");
                    break;
            }
            OnPhaseChanged?.Invoke(Phase);

            // The callback is delayed so the coroutine that called EndBattle can finish first.
            StartCoroutine(DelayedEnd(reason));
        }

        private IEnumerator DelayedEnd(BattleEndReason reason)
        {
            // One frame is waited before OnBattleEnd is invoked.
            yield return null; // 一帧后，让当前协程安全地结束，再切场景
            // OnBattleEnd is a settable delegate property rather than an event, so assigning it
            // replaces any earlier handler.
            OnBattleEnd?.Invoke(reason);
        }

        // 战斗结束回调（用于回主场景）
        public System.Action<BattleEndReason> OnBattleEnd { get; set; }

        // ===== 工具 =====
        private List<BattleEntity> GetAlive(List<BattleEntity> list)
        {
            // GetAlive returns a new list each call, so callers can keep or change it without
            // touching Players or Enemies.
            var result = new List<BattleEntity>();
            foreach (var e in list) if (e.IsAlive) result.Add(e);
            return result;
        }

        // 战斗所有声音的统一入口：音源用【行动的那个人】`BattleEntity.linkedPlayer.characterId`（没有则 -1）定音色，
        // 怪物名选专属声线；其余全部在 AudioManager.PlayBattleSfx 里按参数识别 —— 这里不再写分支。
        private void PlaySfx(BattleEntity unit, BattleSfxType type)
        {
            // Sounds are skipped without error when there is no AudioManager instance.
            if (AudioManager.Instance == null) return;
            // Units without a linked player pass -1 and units without monster data pass null;
            // AudioManager picks the voice from these.
            int charId = (unit != null && unit.linkedPlayer != null) ? unit.linkedPlayer.characterId : -1;
            string mon = (unit != null && unit.monsterData != null) ? unit.monsterData.monsterName : null;
            AudioManager.Instance.PlayBattleSfx(charId, mon, type);
        }

        // 受击特效：在挨打者位置 + hitEffectOffsetY 处播一个 hitEffectDuration 秒的特效（到时间自动销毁）。
        // hitEffectController 没拖 = 直接不播，不报错；层级设 hitEffectOrder（默认 100），盖住普通战斗
        // 单位的 0 层级、显示在最前面。
        private void SpawnHitEffect(BattleEntity target)
        {
            // The hit effect is skipped with no controller or no target body.
            if (hitEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(hitEffectController, target.body.transform.position,
                hitEffectDuration, hitEffectOrder, hitEffectOffsetY, hitEffectScale);
        }

        // 回血特效：在【被治疗的单位】（目标）位置 + healEffectOffsetY 处播一个 healEffectDuration 秒的特效，
        // 用药恢复时的反馈，与受击特效分开；healEffectController 没拖 = 直接不播，不报错，层级用 healEffectOrder。
        private void SpawnHealEffect(BattleEntity target)
        {
            // The heal effect is skipped with no controller or no target body.
            if (healEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(healEffectController, target.body.transform.position,
                healEffectDuration, healEffectOrder, healEffectOffsetY, healEffectScale);
        }

        // 回蓝特效：在【被治疗的单位】（目标）位置 + manaEffectOffsetY 处播一个 manaEffectDuration 秒的特效，
        // 药水回魔法时的反馈，与回血特效分开；manaEffectController 没拖 = 直接不播，不报错，层级用 manaEffectOrder。
        private void SpawnManaEffect(BattleEntity target)
        {
            // The mana effect is skipped with no controller or no target body.
            if (manaEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(manaEffectController, target.body.transform.position,
                manaEffectDuration, manaEffectOrder, manaEffectOffsetY, manaEffectScale);
        }

        // 施法特效：在施法者【自己】位置 + castEffectOffsetY 处播特效，
        // **按角色取槽**：characterId 0 → castEffectController1，1 → castEffectController2，2 → castEffectController3，其余不播。
        // 没有关联玩家数据（敌方）或该槽控制器没拖时直接跳过；层级/偏移/缩放各槽共用。
        private void SpawnCastEffect(BattleEntity caster)
        {
            // SpawnCastEffect plays only for units with a linked player and a body.
            if (caster == null || caster.linkedPlayer == null) return;
            if (caster.body == null) return;
            RuntimeAnimatorController ctrl; float dur;
            switch (caster.linkedPlayer.characterId)
            {
                case 0: ctrl = castEffectController1; dur = castEffectDuration1; break;
                case 1: ctrl = castEffectController2; dur = castEffectDuration2; break;
                case 2: ctrl = castEffectController3; dur = castEffectDuration3; break;
                // Any characterId outside 0..2 plays no cast effect.
                default: return;
            }
            // An empty slot plays nothing even for a valid characterId.
            if (ctrl == null) return;
            SpawnEffectCore(ctrl, caster.body.transform.position, dur, castEffectOrder, castEffectOffsetY, castEffectScale);
        }

        // 特效通用播放核心：临时物体挂 SpriteRenderer（显示动画 sprite）+ Animator（播 runtimeAnimatorController），
        // 设好位置 / 缩放 / 层级，持续时间后 Destroy。受击/回血/回蓝/施法走同一套。
        private void SpawnEffectCore(RuntimeAnimatorController ctrl, Vector3 pos,
            float duration, int order, float offsetY, float scale)
        {
            // SpawnEffectCore builds a new object per call with a bare SpriteRenderer; the
            // Animator's clips supply the sprite frames.
            var go = new GameObject("BattleEffect");
            go.transform.position = pos + new Vector3(0f, offsetY, 0f);
            go.transform.localScale = Vector3.one * scale;
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = order;
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = ctrl;
            // Destroy with a delay removes the object after duration seconds, whether or not the
            // clip has finished.
            Destroy(go, duration);
        }

        private void Log(string msg)
        {
            // Each message goes to the Unity console with a "[Battle]" prefix and to OnLog
            // listeners without it.
            Debug.Log($"[Battle] {msg}");
            OnLog?.Invoke(msg);
        }
    }
}
