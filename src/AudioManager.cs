/*
 * Keeps one AudioManager reachable through Instance, which Awake sets, so the last one created
 * wins. Battle sounds play as one-shots on sfxSource: PlayBattleSfx finds the first BattleVoice
 * matching the acting unit, then takes the clip at the sound type's index.
 */
using System.Collections.Generic;
using UnityEngine;
using MMO.Battle;

namespace MMO.Core
{
    // 一套战斗声线：角色按 characterId 认，怪物按名字认
    [System.Serializable]
    public class BattleVoice
    {
        public int characterId = -1;     // 角色声线（-1 = 不是角色）
        public string monsterName;       // 怪物声线
        public AudioClip[] clips;        // 按 BattleSfxType 的顺序：喊叫、打击、施法、受伤、死亡
    }

    // 音效总管（单例）
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        public AudioSource sfxSource;
        public AudioClip fleeClip;
        public List<BattleVoice> battleVoices = new List<BattleVoice>();

        private void Awake()
        {
            Instance = this;
        }

        // 声音是行动那个单位的：角色按 characterId（0 起，-1 = 无），怪物按名字；没有这套声线或片段就不播
        public void PlayBattleSfx(int characterId, string monsterName, BattleSfxType type)
        {
            // A non-negative characterId matches only by id (1 finds the 女孩 set). A negative one
            // matches by name, and a null name matches nothing.
            var voice = battleVoices.Find(v => characterId >= 0 ? v.characterId == characterId : monsterName != null && v.monsterName == monsterName);
            var i = (int)type;
            // No voice, no clips, or an index past the array end all mean silence; a hero with
            // characterId 9 plays nothing.
            if (voice == null || voice.clips == null || i >= voice.clips.Length) return;
            Play(voice.clips[i]);
        }

        public void PlayFleeSound() => Play(fleeClip);

        private void Play(AudioClip clip)
        {
            // A missing source or clip is skipped without error.
            if (sfxSource != null && clip != null) sfxSource.PlayOneShot(clip);
        }
    }
}
