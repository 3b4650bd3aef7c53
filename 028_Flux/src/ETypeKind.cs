/*
 * Broad kinds of type; Unknown is zero and so the default value.
 */
namespace Flux {
  public enum ETypeKind {
    Unknown, Class, Struct, Primitive, List, Dict, Enum, ByteArray, IArray, Special
  } // ETypeKind
}
