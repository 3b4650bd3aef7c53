/*
 * Wraps a machine's internal laser database book, listing its pages and looking up pages by
 * material, thickness, film and surface treatment. Lookups narrow thickness from double to float
 * and cast enums by numeric value before calling the internal book.
 */
namespace Flux.API
{
  public class LaserDBBook
  {
    internal readonly Flux.LaserDBBook Q;

    internal LaserDBBook(Flux.LaserDBBook book) => Q = book;

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is LaserDBBook q && q.Q.Equals(Q);

    public IEnumerable<LaserDBPage> AllowedPages => Q.AllowedPages.Select(a => LaserDBPage.Wrap(a));
    public IEnumerable<LaserDBPage> Pages => Q.Pages.Select(a => LaserDBPage.Wrap(a));

    /// <summary>
    /// Lists the pierce types from the book's machine cut settings, cast to the API enum.
    /// </summary>
    public EPierce[] AvailablePierces => Q.Machine.Cut.Pierces.Select(EPierce => (Flux.API.EPierce)EPierce).ToArray();

    /// <summary>
    /// mat must not be null, since its Q is read directly; a null internal result comes back as
    /// null through LaserDBPage.Wrap.
    /// </summary>
    public LaserDBPage GetBestPage(Material mat, double thickness, EFilm film, ETreatment surface) => LaserDBPage.Wrap(Q.GetBestPage(mat.Q, (float)thickness, (Flux.Sheaf.EFilm)film, (Flux.Sheaf.ETreatment)surface));
    public LaserDBPage GetDefaultPage(Material mat, double thickness, EFilm film, ETreatment surface) => LaserDBPage.Wrap(Q.GetDefaultPage(mat.Q, (float)thickness, (Flux.Sheaf.EFilm)film, (Flux.Sheaf.ETreatment)surface));
    public IEnumerable<LaserDBPage> GetPages(Material mat, double thickness, EFilm film, ETreatment surface) => Q.GetPagesFor(mat.Q, (float)thickness, (Flux.Sheaf.EFilm)film, (Flux.Sheaf.ETreatment)surface).Select(a => LaserDBPage.Wrap(a));
    public void Save() => Q.Save();
  }
}
