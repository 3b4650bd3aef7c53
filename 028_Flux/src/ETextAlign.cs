namespace Flux {
	/// <summary>Text anchor: rows top, middle, bottom, baseline; each left, center, right.</summary>
	public enum ETextAlign {
		TopLeft = 1, TopCenter, TopRight,
		MidLeft, MidCenter, MidRight,
		BotLeft, BotCenter, BotRight,
		BaseLeft, BaseCenter, BaseRight,
		// Longer names of the same anchors
		MiddleLeft = MidLeft, MiddleCenter = MidCenter, MiddleRight = MidRight,
		CenterLeft = MidLeft, CenterCenter = MidCenter, CenterMiddle = MidCenter, CenterRight = MidRight, Centered = MidCenter,
		BottomLeft = BotLeft, BottomCenter = BotCenter, BottomRight = BotRight,
		BaselineLeft = BaseLeft, BaselineCenter = BaseCenter, BaselineRight = BaseRight,
		Left = MidLeft, Center = MidCenter, Middle = MidCenter, Bottom = BotCenter, Default = BaseLeft,
		RCM = MidRight, BCM = BotCenter,
	}
}
