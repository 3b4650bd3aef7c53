/*
 * OpenGL error codes, with None as zero for no error.
 */
namespace Flux.OpenGL {
  public enum EGLError {
    None = 0, InvalidEnum = 1280, InvalidValue = 1281, InvalidOperation = 1282,
    StackOverflow = 1283, StackUnderflow = 1284, OutOfMemory = 1285,
  } // EGLError
}
