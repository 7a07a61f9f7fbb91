using System;

namespace zentenix.resourcemanager
{
  /// <summary>
  /// Resources intended for internal use from the main assembly; e.g. markup and xml files not intended to be exposed by publicresource manager api
  /// </summary>
  public interface IResource
  {
    /// <summary>
    /// Compared against maxAge by FreeIfAged. A ResourceObject that was never touched reports
    /// DateTime.MinValue.
    /// </summary>
    DateTime LastAccessTime { get; }
    void Load();

    /// <summary>
    /// For resources still in resource manager cache, forcibly destroys the internal resource to reclaim ram. last-minute triggered by refresh clean event.
    /// </summary>
    void Free();

    /// <summary>
    /// Returns true only when this call released the data.
    /// </summary>
    bool FreeIfAged(TimeSpan maxAge);
  }
}
