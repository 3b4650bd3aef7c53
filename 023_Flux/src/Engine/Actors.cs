using System.Collections.Generic;

namespace Flux
{
    /// <summary>
    /// Holder for the actors of the current selection's option panel, built like MiscActors.
    /// </summary>
    public class GlobActors : VModel {
        private GlobActors() : base() { }    // Singleton

        public static GlobActors It => sIt ?? (sIt = new GlobActors());

        public static void Add(VModel child) {
            sChildren.Add(child);
            It.ChildAdded();
        }

        public static void Remove(VModel child) {
            if (sChildren.Remove(child))
                child.Removed(It.Id);
        }

        public override VModel GetChildVM(int n) {
            return (n >= sChildren.Count ? null : sChildren[n]);
        }

        private static GlobActors sIt;
        private static List<VModel> sChildren = new List<VModel>();
    }

    /// <summary>
    /// Holder for the actors shown while something is dragged, built like MiscActors.
    /// </summary>
    public class DragActors : VModel {
        private DragActors() : base() { }    // Singleton

        public static DragActors It => sIt ?? (sIt = new DragActors());

        public static void Add(VModel child) {
            sChildren.Add(child);
            It.ChildAdded();
        }

        public static void Remove(VModel child) {
            if (sChildren.Remove(child))
                child.Removed(It.Id);
        }

        public override VModel GetChildVM(int n) {
            return (n >= sChildren.Count ? null : sChildren[n]);
        }

        private static DragActors sIt;
        private static List<VModel> sChildren = new List<VModel>();
    }
}
