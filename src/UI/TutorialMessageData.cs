/*
 * Serializable content of one tutorial message: character icon and localized name, title, message
 * text, video and check text. It also holds two checks, each with a max value, current value,
 * text, object name and sprite array; progress can be shown as check1Value of check1MaxValue, e.g.
 * 2 of 5.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Video;

namespace UI
{
    [System.Serializable]
    public struct TutorialMessageData
    {
        public Sprite charIcon;
        public LocalizedString charLocale;
        public string tittle;

        public string message;
        public VideoClip video;

        public string checkText;

        public int check1MaxValue;
        public int check1Value;
        public string check1Text;
        public Sprite[] check1Sprites;
        public string check1ObjectName;

        public int check2MaxValue;
        public int check2Value;
        public string check2Text;
        public string check2ObjectName;
        public Sprite[] check2Sprites;
    }
}
