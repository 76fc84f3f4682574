/*
 * Reveals the route on the campaign map that leads to one mission flag, either by switching on a
 * list of Animator point objects one at a time or by driving a separate transition animation over
 * time. Init picks which point list to use and hides everything. Show starts the reveal, and
 * Update advances it each frame on unscaled time. When the reveal ends, the flag is set active
 * with its sound. ShowImmediate and Hide jump straight to the finished or hidden look, and the
 * transition path blocks the map from closing until it ends.
 */
using Audio;
using FMODUnity;
using System.Collections.Generic;
using System.Linq;
using ScriptableObjectDefinitions;
using UnityEngine;
using UnityEngine.Events;

public class MapToMissionWay : MonoBehaviour
{
    public enum FlagType
    {
        Completed,
        Active,
        Disable
    }

    [SerializeField] private List<Animator> _points;
    [SerializeField] private List<Animator> _alternativePoints;
    [SerializeField] private MissionFlag _flag;
    [SerializeField] private float _wayTime;
    [SerializeField] private float _alternativeWayTime;
    [SerializeField] private GameObject _mapTransitionAnimation;
    [SerializeField] private StudioEventEmitter _animatorSoundEmmiter;
    [SerializeField] private int _animatorParameter;

    private float _timer = 0;
    private bool _inAnimation = false;
    private int _counter = 0;
    private bool _hasAnimation = false;
    private bool _useAlternativePoints = false;
    private CampaignMap _map;
    
    public int MissionId => _flag.missionId;
    /// <summary>
    /// Seconds between points: with a 2 s way time and 4 points, each step is 0.5 s. Update reads
    /// it only on the point path after Show found at least one point, so the count is not zero
    /// there.
    /// </summary>
    private float _timeStep => (_useAlternativePoints ? _alternativeWayTime : _wayTime) / _currentPoints.Count;
    private List<Animator> _currentPoints => _useAlternativePoints ? _alternativePoints : _points;

    public void Init(CampaignMap map, MissionBranch branch, MissionTreeItem item)
    {
        _map = map;
        _flag.Init(map);
        Hide();
        _hasAnimation = _mapTransitionAnimation != null;
        // The alternative points are used when this flag's mission is completed or available in
        // the branch, the item has at least two previous missions, and the second of those is
        // completed.
        _useAlternativePoints = branch.completedItems.Union(branch.availableItems).Any(i =>
            i.id == _flag.missionId && item.previousMissionIds.Count > 1 &&
            branch.completedItems.Select(ci => ci.id).Contains(item.previousMissionIds[1]));
    }

    public void ShowImmediate(FlagType type = FlagType.Completed, UnityAction callback = null)
    {
        _inAnimation = false;
        // Stops any running reveal and shows the current points as static objects with their
        // Animators off.
        foreach (var point in _currentPoints)
        {
            point.enabled = false;
            point.gameObject.SetActive(true);
        }

        // Only a Disable flag uses the callback, as its click action; the other types ignore it.
        switch (type)
        {
            case FlagType.Completed:
                _flag.SetDoneState();
                break;
            case FlagType.Active:
                _flag.SetActiveState();
                break;
            case FlagType.Disable:
                _flag.SetDisabledState(callback);
                break;
        }

        SetAnimationLastFrame();
    }

    /// <summary>
    /// Forces the transition to its finished look and stops its sound. Does nothing when there is
    /// no transition object.
    /// </summary>
    private void SetAnimationLastFrame()
    {
        if(_hasAnimation)
        {
            _mapTransitionAnimation.SetActive(true);
            var anim = _mapTransitionAnimation.GetComponentInChildren<Animator>();
            anim.SetInteger("MissionParameter", _animatorParameter);
            anim.SetFloat("CurrentTime", _wayTime);
            anim.StopPlayback();

            if (_animatorSoundEmmiter != null)
            {
                _animatorSoundEmmiter.Stop();
            }
            else
            {
                Debug.LogWarning("Has no map animation sound!");
            }
        }
    }

    public void Show()
    {
        // The reveal runs only if there is a transition or at least one point; otherwise Update
        // returns at once.
        _inAnimation = _hasAnimation || _currentPoints.Count > 0;

        if (!_hasAnimation && _currentPoints.Count > 0)
        {
            foreach (var point in _currentPoints)
            {
                // Animators are enabled here, but the objects stay inactive until Update switches
                // them on one by one.
                point.enabled = true;
            }

            // Trace with a step of 0.5: on the first frame the timer is just above -0.5, the
            // quotient truncates to 0, which beats -1, so point 0 appears at once. Point 1 appears
            // when the timer reaches 0.5, and so on.
            _counter = -1;
            _timer = -0.5f;
        }
        else if (_hasAnimation)
        {
            _timer = 0;
            _mapTransitionAnimation.SetActive(true);
            _mapTransitionAnimation.GetComponent<Animator>().SetInteger("MissionParameter", _animatorParameter);
            _animatorSoundEmmiter.Play();
            // Stays blocked until Update finishes the transition.
            _map.BlockClose(true);
        }
    }

    /// <summary>
    /// Both point lists are hidden, whichever one is current. With animationVisible, the transition
    /// keeps showing its last frame instead of being turned off.
    /// </summary>
    public void Hide(bool animationVisible = false)
    {
        _inAnimation = false;
        _flag.gameObject.SetActive(false);

        if (_hasAnimation)
        {
            if (animationVisible)
            {
                SetAnimationLastFrame();
            }
            else
            {
                _mapTransitionAnimation.SetActive(false);
            }
        }

        foreach (var point in _points)
        {
            point.enabled = false;
            point.gameObject.SetActive(false);
        }

        foreach (var point in _alternativePoints)
        {
            point.enabled = false;
            point.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows both point lists with their Animators running, without touching the flag or the reveal
    /// state.
    /// </summary>
    public void ShowAllWays()
    {
        foreach (var point in _points)
        {
            point.enabled = true;
            point.gameObject.SetActive(true);
        }

        foreach (var point in _alternativePoints)
        {
            point.enabled = true;
            point.gameObject.SetActive(true);
        }
    }

    private void Update()
    {
        if (!_inAnimation)
        {
            return;
        }

        // Unscaled time keeps the reveal going while Time.timeScale is 0.
        _timer += Time.unscaledDeltaTime;

        if (!_hasAnimation)
        {
            // At most one point is revealed per frame, so a frame longer than a step delays later
            // points instead of skipping them.
            if ((int)(_timer / _timeStep) > _counter)
            {
                _counter++;
                _currentPoints[_counter].gameObject.SetActive(true);
            }

            if (_counter == _currentPoints.Count - 1)
            {
                _flag.SetActiveState(true);
                _inAnimation = false;
            }
        }
        else
        {
            // CurrentTime gets the normalized progress: 0 at the start and 1 when the timer
            // reaches the way time.
            _mapTransitionAnimation.GetComponentInChildren<Animator>().SetFloat("CurrentTime", _timer / _wayTime);

            // The transition length comes from the main way time, even when the alternative points
            // are selected.
            if (_timer > _wayTime)
            {
                SetAnimationLastFrame();
                _map.BlockClose(false);
                _flag.SetActiveState(true);
                _inAnimation = false;
            }
        }
    }
}
