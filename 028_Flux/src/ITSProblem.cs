/*
 * A tour search over Count numbered stops, with distances, points and visited marks.
 */
namespace Flux {
  public interface ITSProblem {
    int Count { get; }
    double DistBetween(int a, int b);
    double EndDistFrom(int a);
    Point2f GetEndPoint(int a);
    Point2f GetMidPoint(int a);
    Point2f GetStartPoint(int a);
    void Unvisit(int a);
    void Visited(int a);
    bool CanGoTo(int a);
  } // ITSProblem
}
