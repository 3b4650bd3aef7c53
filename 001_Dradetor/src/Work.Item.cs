namespace Dradetor {
  public partial class Work {
    /// <summary>Work queue rows are never checked out.</summary>
    public bool CheckedOut => false;
  }
}
