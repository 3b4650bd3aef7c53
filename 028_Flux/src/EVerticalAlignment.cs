/*
 * Vertical alignment with Center as zero, so an unset value means centered.
 */
namespace Flux {
  public enum EVerticalAlignment : byte {
    Center = 0, // 000
    Bottom = 1, // 001
    Top = 2, // 010
  } // EVerticalAlignment
}
