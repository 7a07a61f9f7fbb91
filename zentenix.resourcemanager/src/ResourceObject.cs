using System;
using System.IO;
using System.Reflection;

namespace zentenix.resourcemanager
{
  /// <summary>
  /// Base for cached resources. It tracks load state and last access time, and releases data once
  /// the resource has aged.
  /// </summary>
  public abstract class ResourceObject : IResource
  {
    protected Assembly resourceAssembly;
    protected string assemblyName;
    protected string requestedFilename;

    /// <summary>
    /// The manifest resource name used to load the internal stream
    /// </summary>
    protected string assemblyFilename;

    protected bool Loaded;

    private readonly object loadLock = new object();
    private readonly object accessTimeLock = new object();

    protected DateTime lastAccessTime = DateTime.MinValue;
    public DateTime LastAccessTime => lastAccessTime;

    public ResourceObject(Assembly resourceAssemblyObject, string assemblyName, string resourceFilename)
    {
      this.resourceAssembly = resourceAssemblyObject;
      this.assemblyName = assemblyName;
      // The manifest name joins the assembly name and the path with dots. For example, "App" and
      // "img/a.png" give "App.img.a.png".
      this.requestedFilename = resourceFilename;

      // Build the key used for loading internal streams
      this.assemblyFilename = assemblyName + "." + requestedFilename.Replace("\\", ".").Replace("/", ".");
    }

    /// <summary>
    /// The lock keeps concurrent callers from loading twice, and a resource that is already loaded
    /// is left as is.
    /// </summary>
    public void Load()
    {
      lock (loadLock)
      {
        if (!Loaded)
        {
          LoadObject();
        }
      }
    }

    /// <summary>
    /// Shares a lock with FreeIfAged, so an access cannot slip between the age check and Free.
    /// </summary>
    public void Touch()
    {
      lock (accessTimeLock)
      {
        lastAccessTime = DateTime.UtcNow;
      }
    }

    /// <summary>
    /// Frees only a loaded entry whose last touch is older than maxAge. With a five-minute limit,
    /// an entry last touched six minutes ago is freed.
    /// </summary>
    public bool FreeIfAged(TimeSpan maxAge)
    {
      lock (accessTimeLock)
      {
        if (Loaded)
        {
          var age = DateTime.UtcNow - maxAge;
          if (age > lastAccessTime)
          {
            Free();
            return true;
          }
        }
      }

      return false;
    }

    protected abstract void LoadObject();

    /// <summary>
    /// For resources still in resource manager cache, forcibly destroys the internal resource to reclaim ram. last-minute triggered by refresh clean event.
    /// </summary>
    public abstract void Free();

    /// <summary>
    /// Returns the developer override directory (used to inject versions of resources into different build configurations and enables test server to override libraries for testing purposes).
    ///   It lies in the common application data folder, under OVERLAPS/override
    /// </summary>
    /// <returns>path string</returns>
    protected string GetOverrideDir()
    {
      // check for overrides in the common application data directory
      // this path is used for development, but should stay working on release clients incase of non-client hotfixes
      string localOverrideDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "override");
      // Returns null when the folder is absent, and callers then skip the override step.
      if (Directory.Exists(localOverrideDir))
      {
        return localOverrideDir;
      }

      return null;
    }
  }
}
