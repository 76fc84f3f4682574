/*
 * Contract for a skill that reports whether it is active and exposes a readable, writable active
 * cooldown.
 */
namespace Components.Skills {
	public interface ISkillActive {
		bool IsInActiveState();
		float GetActiveCooldown();
		void SetActiveCooldown(float activeCooldown);
	}
}
