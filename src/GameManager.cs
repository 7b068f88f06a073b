/*
 * Makes the current save reachable through Instance, which Awake sets, so the last GameManager
 * created wins.
 */
using UnityEngine;

namespace MMO.Core
{
    // 游戏总管（单例）：持有当前玩家存档
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public PlayerData Player { get; set; }   // 全队共用这个存档的背包

        private void Awake()
        {
            Instance = this;
        }
    }
}
