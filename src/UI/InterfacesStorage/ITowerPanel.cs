/*
 * Contract for a tower panel: it reports custom places, swaps two positions, and handles left and
 * right clicks by place index.
 */
using UnityEngine;

namespace UI.InterfacesStorage
{
    public interface ITowerPanel
    {
        bool IsCustomPlaces { get; }

        bool Swap(Vector2 a, Vector2 b);

        void OnPlaceLeftClick(int index);
        void OnPlaceRightClick(int index);
    }
}
