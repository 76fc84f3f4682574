/*
 * Contract for anything exposing a single float cooldown that can be both read and written.
 */
namespace Components.Skills {
	public interface ISkillCooldown {
		float GetCooldown();
		void SetCooldown(float cooldown);
	}
}
