/*
 * Plays a list of timeline assets one after another through a single director, with a video player
 * running alongside. Awake hides every child bubble, loads the FMOD banks and initializes the
 * audio manager. ShowPlaylist starts from the first entry, and Update watches the director until
 * the clip is nearly over, then resets the director and video and schedules the next entry. Each
 * call to ShowAtCurrentIndex advances the index, so nothing more plays once the list runs out.
 * With asPlayer set, an on-screen button starts playback and two others set the video speed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using FMODUnity;
using Audio;
using UnityEngine.Video;
using UI.New;

namespace UI.Cutscenes {
    public class CutsceneEditor : MonoBehaviour {
        [SerializeField] List<AssetReference> FMODBanks;
        [SerializeField] List<TimelineAsset> _playlist;
        [SerializeField] public bool asPlayer;
        [SerializeField] PlayableDirector _playableDirector;
        [SerializeField] VideoPlayer _player;


        private bool _inPlay;
        private int _playIndex;

        void Awake() {
            CutsceneBubble[] bubbles = GetComponentsInChildren<CutsceneBubble>();

            foreach (CutsceneBubble b in bubbles) {
                b.gameObject.SetActive(false);
            }

            // FMOD Bank loading
            RuntimeManager.OuterInit();
            foreach (var bank in FMODBanks) {
                RuntimeManager.LoadBankAsync(bank, true);
            }

            // RenderTexture.Release frees the texture's hardware resources; the same call is made
            // again after each clip ends.
            _player.targetTexture.Release();
            FindObjectOfType<AudioManager>().Init();
        }

        void Update() {
            if (!_inPlay) return;

            var currentTime = (float) _playableDirector.time;

            // A clip counts as finished once fewer than 0.1 seconds remain rather than at its
            // exact end; for example, duration 10 and time 9.95 trigger the reset.
            if (_playableDirector.playableAsset.duration - currentTime < .1f) {
                _playableDirector.Stop();
                _player.Stop();
                _playableDirector.time = 0;
                _playableDirector.RebuildGraph();
                _player.targetTexture.Release();

                // The next entry starts one second after the reset.
                UIUpdater.CreateDelayedTask(ShowAtCurrentIndex, 1f);
            }
        }

        public void ShowPlaylist() {
            _inPlay = true;
            _playIndex = 0;
            ShowAtCurrentIndex();
        }

        private void ShowAtCurrentIndex() {
            // Count - 1 < index means the list is used up; for example, with three entries and
            // index 3 this returns without playing anything.
            if (_playlist == null || _playlist.Count - 1 < _playIndex) {
                return;
            }

            _playableDirector.playableAsset = _playlist[_playIndex];

            _playableDirector.RebuildGraph();
            _playableDirector.Play(_playlist[_playIndex]);
            // The index moves past the entry just started, so the next call plays the following
            // one.
            _playIndex++;
        }

        void SetSpeed(float speed) {
            _player.playbackSpeed = speed;
        }

        void OnGUI() {
            if (!asPlayer) {
                return;
            }

            // The Play button appears only while idle with a non-empty list, and once playing the
            // x1 button takes the same rectangle.
            if (!_inPlay && _playlist.Count > 0) {
                if (GUI.Button(new UnityEngine.Rect(0, 0, 150, 50), "Play")) {
                    ShowPlaylist();
                }
            }

            if (_inPlay) {
                if (GUI.Button(new UnityEngine.Rect(0, 0, 150, 50), "x1")) {
                    SetSpeed(1f);
                }

                if (GUI.Button(new UnityEngine.Rect(250, 0, 150, 50), "x2")) {
                    SetSpeed(2f);
                }
            }
        }
    }
}
