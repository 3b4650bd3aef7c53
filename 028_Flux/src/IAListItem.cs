/*
 * Callbacks an item gets from AddedToList and RemovingFromList around list membership.
 */
namespace Flux; public interface IAListItem {
  void AddedToList();
  void RemovingFromList();
}
