using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Components.RawComponents
{
    /// <summary>
    /// Boss health bar of mission events: the boss's icon and name, and a fill showing the part
    /// of health left.
    /// </summary>
    public class BossHp : MonoBehaviour
    {
        [SerializeField] private GameObject _root;
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _name;
        [SerializeField] private Image _fill;

        private int _maxHp;

        public void Show(Sprite icon, string bossName, int maxHp, int hp)
        {
            _icon.sprite = icon;
            _name.text = bossName;
            _maxHp = maxHp;
            SetHP(hp);
            _root.SetActive(true);
        }

        public void SetHP(int hp)
        {
            _fill.fillAmount = _maxHp > 0 ? Mathf.Clamp01((float)hp / _maxHp) : 0f;
        }

        public void Hide()
        {
            _root.SetActive(false);
        }
    }
}
