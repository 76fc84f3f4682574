/*
 * Keeps per-mission endless-run records in a JSON file inside the current profile folder and shows
 * them on a results canvas. UpdateData reloads the file and counts the dynamic wave spawns already
 * used. It can also insert the current run as a days, waves, enemies entry into the sorted list,
 * then refreshes the best values and writes the file back. Records and best values are split into
 * two sets chosen by GameState.HasNoInfinityWaves. Show reads the static state left by the last
 * UpdateData call, so it depends on that call having run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DG.Tweening;
using Systems;
using Systems.GameStateSystems;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI
{
    public class EndlessGameLeaderboard : MonoBehaviour
    {
        [System.Serializable]
        public class LeaderBoard
        {
            public int maxDays;
            public int maxWaves;
            public int maxEnemies;
            [System.Runtime.Serialization.OptionalField]
            public int maxDaysWithNoInfinityWaves;
            [System.Runtime.Serialization.OptionalField]
            public int maxWavesWithNoInfinityWaves;
            [System.Runtime.Serialization.OptionalField]
            public int maxEnemiesWithNoInfinityWaves;
            public List<Vector3> dayWavesEnemies = new List<Vector3>();
            [System.Runtime.Serialization.OptionalField]
            public List<Vector3> dayWavesEnemiesWithNoInfinityWaves = new List<Vector3>();
        }

        [SerializeField] private Canvas _canvas;
        [SerializeField] private TMPro.TMP_Text _missionNameText;
        [SerializeField] private TMPro.TMP_Text _currentDaysText;
        [SerializeField] private TMPro.TMP_Text _currentWavesText;
        [SerializeField] private TMPro.TMP_Text _currentEnemiesText;
        [SerializeField] private List<TMPro.TMP_Text> _daysTexts;
        [SerializeField] private List<TMPro.TMP_Text> _wavesTexts;
        [SerializeField] private List<TMPro.TMP_Text> _enemiesTexts;
        /// <summary>
        /// This is static so it persists from UpdateData to Show, and it is replaced by a fresh
        /// load on every UpdateData call.
        /// </summary>
        private static LeaderBoard _currentLeaderBoard = new LeaderBoard();
        /// <summary>
        /// Position of the latest inserted run in the sorted list. Show uses it to fill and
        /// highlight the current row.
        /// </summary>
        private static int _currentResultIndex;
        private static int _wavesCount = 0;

        /// <summary>
        /// Picks the record list that every read and insert uses, based on the no-infinity-waves
        /// setting.
        /// </summary>
        private static List<Vector3> CurrentDayWavesEnemies => GameState.HasNoInfinityWaves ? _currentLeaderBoard.dayWavesEnemiesWithNoInfinityWaves : _currentLeaderBoard.dayWavesEnemies;

        public void Show()
        {
            _canvas.enabled = true;
            // If the index is past the end of the list, the current row keeps its old text and an
            // error is logged.
            if (CurrentDayWavesEnemies.Count > _currentResultIndex)
            {
                _currentDaysText.text = CurrentDayWavesEnemies[_currentResultIndex].x.ToString();
                _currentWavesText.text = CurrentDayWavesEnemies[_currentResultIndex].y.ToString();
                _currentEnemiesText.text = CurrentDayWavesEnemies[_currentResultIndex].z.ToString();
            }
            else
                Debug.LogError($"Has no record at index:{_currentResultIndex}");
            // There is one row per label slot. Rows with a record are filled and shown, and the
            // rest have their parent hidden.
            for (int i = 0; i < _daysTexts.Count; i++)
            {
                if (CurrentDayWavesEnemies.Count > i)
                {
                    _daysTexts[i].transform.parent.gameObject.SetActive(true);
                    _daysTexts[i].text = CurrentDayWavesEnemies[i].x.ToString();
                    _wavesTexts[i].text = CurrentDayWavesEnemies[i].y.ToString();
                    _enemiesTexts[i].text = CurrentDayWavesEnemies[i].z.ToString();
                    if (i == _currentResultIndex)
                    {
                        // The current run's row blinks red then white, half a second each, and -1
                        // makes the loop endless.
                        var sequence = DOTween.Sequence();
                        var image = _daysTexts[i].transform.parent.GetComponent<Image>();
                        sequence.Append(image.DOColor(Color.red, 0.5f));
                        sequence.Append(image.DOColor(Color.white, 0.5f));
                        sequence.SetLoops(-1);
                    }
                }
                else
                {
                    _daysTexts[i].transform.parent.gameObject.SetActive(false);
                }
            }

            _missionNameText.text = LocalizationStrings.GetMissionsString(GameState.Settings.missionDifficultyConfiguration.missionEvents.missionTittle);
            HelpersStorage.ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
        }

        private static void SaveCurrentData()
        {
            string jsonString = "";
            // If serialization fails, nothing is written and the file keeps its old content.
            if (!JSONSafe.SerializeObject(_currentLeaderBoard, out jsonString))
                return;
            // The file name is Leaderboard plus the mission id, for example Leaderboard3.json.
            File.WriteAllText(Profiles.CurrentProfilePath + "/Leaderboard" + GameState.Settings.missionConfiguration.missionId + ".json", jsonString);
        }

        public static LeaderBoard LoadData(int missionId)
        {
            var result = new LeaderBoard();
            string path = Profiles.CurrentProfilePath + "/Leaderboard";
            string oldPath = Application.persistentDataPath + "/Leaderboard";
            // The profile folder is tried first. Otherwise a file in the persistent data folder is
            // read and then moved into the profile folder, so it is found there next time. A null
            // result from deserializing keeps the empty leaderboard.
            if (File.Exists(path + missionId + ".json"))
            {
                result = JSONSafe.DeserializeObject<LeaderBoard>(File.ReadAllText(path + missionId + ".json")) ?? result;
            }
            else if (File.Exists(oldPath + missionId + ".json"))
            {
                result = JSONSafe.DeserializeObject<LeaderBoard>(File.ReadAllText(oldPath + missionId + ".json")) ?? result;
                File.Move(oldPath + missionId + ".json", path + missionId + ".json");
            }

            return result;
        }

        public static void UpdateData(bool createNewRecord = false)
        {
            _currentLeaderBoard = LoadData(GameState.Settings.missionConfiguration.missionId);
            int count = 0;
            // Counts the spawns already used. Each dynamic wave adds its spawnsCount minus the
            // value stored for it in ActiveWavesId, so a wave with 5 spawns and 2 stored counts 3.
            // Other wave types are skipped.
            for (int i = 0; i < GameState.WavesConfig.waves.Count(); i++)
            {
                var wave = GameState.WavesConfig.waves[i];
                if (wave.waveType != ScriptableObjectDefinitions.WaveType.Dynamic) continue;
                count += wave.waveDynamicData.spawnsCount;
                if (GameState.ActiveWavesId.ContainsKey(wave.waveId))
                    count -= GameState.ActiveWavesId[wave.waveId];
            }

            _wavesCount = count;
            if (createNewRecord)
            {
                var data = new Vector3Int(GameState.CommonState.DayNumber, _wavesCount, GameState.CommonState.enemyDeathCount);
                CurrentDayWavesEnemies.Add(data);
                // Sorts in descending order by days, then waves, then enemies, so row 0 is the
                // best run. For example, (5,3,40) comes before (5,2,90).
                CurrentDayWavesEnemies.Sort((a, b) =>
                {
                    if (a.x > b.x) return -1;
                    if (a.x == b.x)
                    {
                        if (a.y > b.y) return -1;
                        if (a.y == b.y)
                        {
                            if (a.z > b.z) return -1;
                            if (a.z == b.z) return 0;
                            return 1;
                        }
                        return 1;
                    }
                    return 1;
                });
                // IndexOf returns the first equal entry, so a run that exactly ties an older one
                // gets the older row's index.
                _currentResultIndex = CurrentDayWavesEnemies.IndexOf(data);
            }

            ActualiseCurrentMaxData();
            SaveCurrentData();
        }

        private static void ActualiseCurrentMaxData()
        {
            ActualiseMaxData(_currentLeaderBoard);
            // The current run goes into the no-infinity-waves best values only when that setting
            // is on and the wave list is non-empty. Otherwise it goes into the standard ones.
            if (GameState.HasNoInfinityWaves && GameState.WavesConfig.waves.Length > 0)
            {
                _currentLeaderBoard.maxDaysWithNoInfinityWaves = Mathf.Max(_currentLeaderBoard.maxDaysWithNoInfinityWaves, GameState.CommonState.DayNumber);
                _currentLeaderBoard.maxWavesWithNoInfinityWaves = Mathf.Max(_currentLeaderBoard.maxWavesWithNoInfinityWaves, _wavesCount);
                _currentLeaderBoard.maxEnemiesWithNoInfinityWaves = Mathf.Max(_currentLeaderBoard.maxEnemiesWithNoInfinityWaves, GameState.CommonState.enemyDeathCount);
            }
            else
            {
                _currentLeaderBoard.maxDays = Mathf.Max(_currentLeaderBoard.maxDays, GameState.CommonState.DayNumber);
                _currentLeaderBoard.maxWaves = Mathf.Max(_currentLeaderBoard.maxWaves, _wavesCount);
                _currentLeaderBoard.maxEnemies = Mathf.Max(_currentLeaderBoard.maxEnemies, GameState.CommonState.enemyDeathCount);
            }
        }
        
        public static void ActualiseMaxData(LeaderBoard leaderBoard)
        {
            // Each best value is raised to the largest x, y or z in its list and never lowered.
            // Empty lists are skipped because Max on an empty sequence throws.
            if (leaderBoard.dayWavesEnemies.Count > 0)
            {
                leaderBoard.maxDays = (int)Mathf.Max(leaderBoard.dayWavesEnemies.Select((d) => { return d.x; }).Max(), leaderBoard.maxDays);
                leaderBoard.maxWaves = (int)Mathf.Max(leaderBoard.dayWavesEnemies.Select((d) => { return d.y; }).Max(), leaderBoard.maxWaves);
                leaderBoard.maxEnemies = (int)Mathf.Max(leaderBoard.dayWavesEnemies.Select((d) => { return d.z; }).Max(), leaderBoard.maxEnemies);
            }
            if (leaderBoard.dayWavesEnemiesWithNoInfinityWaves.Count > 0)
            {
                leaderBoard.maxDaysWithNoInfinityWaves = (int)Mathf.Max(leaderBoard.dayWavesEnemiesWithNoInfinityWaves.Select((d) => { return d.x; }).Max(), leaderBoard.maxDaysWithNoInfinityWaves);
                leaderBoard.maxWavesWithNoInfinityWaves = (int)Mathf.Max(leaderBoard.dayWavesEnemiesWithNoInfinityWaves.Select((d) => { return d.y; }).Max(), leaderBoard.maxWavesWithNoInfinityWaves);
                leaderBoard.maxEnemiesWithNoInfinityWaves = (int)Mathf.Max(leaderBoard.dayWavesEnemiesWithNoInfinityWaves.Select((d) => { return d.z; }).Max(), leaderBoard.maxEnemiesWithNoInfinityWaves);
            }
        }

        public void SteamButton()
        {
            Application.OpenURL("steam://advertise/STEAM_APP_ID");
        }

        public void DiscordButton()
        {
            Application.OpenURL("https://community.example/invite");
        }
    }
}
