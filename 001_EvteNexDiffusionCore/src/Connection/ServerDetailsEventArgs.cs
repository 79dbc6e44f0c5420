namespace EvteNex.DiffusionCore.Connection
{
  using System;

  /// <summary>
  /// Indicates a transition in a <see cref="IServerDetails"/>' state.
  /// </summary>
  public class ServerDetailsEventArgs : EventArgs
  {
    /// <summary>
    /// The <see cref="IServerDetails"/>.
    /// </summary>
    public IServerDetails ServerDetails { get; private set; }

    /// <summary>
    /// Creates a new instance of <see cref="ServerDetailsEventArgs"/>
    /// </summary>
    /// <param name="details">The associated <see cref="IServerDetails"/>.</param>
    public ServerDetailsEventArgs( IServerDetails details )
    {
      // Stored as given; a null value is not rejected.
      ServerDetails = details;
    }
  }
}
