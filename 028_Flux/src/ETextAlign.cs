namespace Flux {
	/// <summary>Text anchor: rows top, middle, bottom, baseline; each left, center, right.</summary>
	public enum ETextAlign {
		TopLeft = 1, TopCenter, TopRight,
		MidLeft, MidCenter, MidRight,
		BotLeft, BotCenter, BotRight,
		BaseLeft, BaseCenter, BaseRight,
	}
}
