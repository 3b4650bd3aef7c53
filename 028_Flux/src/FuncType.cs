/*
 * Internal tag for a function: predicate, handler, both or unknown.
 */
namespace Flux {
  internal enum FuncType {
    Predicate, Handler, Both, Unknown
  } // FuncType
}
