namespace Dradetor {
  public partial class User {
    /// <summary>Users are the same when their IDs are.</summary>
    public bool Equals(User other) => other is not null && ID == other.ID;
  }
}
