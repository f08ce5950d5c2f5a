/*
 * Defines enums for the direction of play, the input that triggers it, and whether objects are
 * enabled before or disabled after playing.
 */
namespace AnimationOrTween
{
	public enum Direction
	{
		/// <summary>
		/// The values are -1, 0 and 1, so Reverse and Forward are opposite in sign.
		/// </summary>
		Reverse = -1,
		Toggle = 0,
		Forward = 1,
	}

	public enum Trigger
	{
		OnClick,
		OnHover,
		OnPress,
		OnHoverTrue,
		OnHoverFalse,
		OnPressTrue,
		OnPressFalse,
		OnActivate,
		OnActivateTrue,
		OnActivateFalse,

		OnDoubleClick,
		OnSelect,
		OnSelectTrue,
		OnSelectFalse,
	}

	public enum EnableCondition
	{
		DoNothing,
		EnableThenPlay,
	}

	public enum DisableCondition
	{
		DisableAfterReverse = -1,
		DoNotDisable = 0,
		DisableAfterForward = 1,
	}
}
