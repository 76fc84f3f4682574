/*
 * Plain holder that pairs an action with a remaining time and a frame count.
 */
using System;

namespace UI.HelpersStorage
{
    public class DelayedTask
    {
        public Action action;
        public float timeRemaning;
        public int frames;
    }
}
