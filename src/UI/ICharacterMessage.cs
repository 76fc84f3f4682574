/*
 * Contract for a shown character message: whether it is active, its Guid show id, and Hide.
 */
using System;

namespace UI
{
    public interface ICharacterMessage
    {
        bool Active { get; }
        Guid ShowId { get; }
        void Hide();
    }
}
