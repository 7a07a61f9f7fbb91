using zentenix.log;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace zentenix.resourcemanager
{/// <summary>
 /// A singleton class which loads and preserves application resources.
 /// </summary>
  public static class ResourceManager
  {
    static string nonDynamicResourceAssemblyName = null;
    static Assembly nonDynamicResourceAssembly = null;

    /// <summary>
    /// Entries untouched for longer than this (five minutes by default) are freed by PerformCleanup
    /// but stay in the cache.
    /// </summary>
    public static TimeSpan MaxCachedObjectAge = new TimeSpan(0, 5, 0);

    // Maps the requested filename to the loaded resource
    private static readonly ConcurrentDictionary<string, IResource> cache = new ConcurrentDictionary<string, IResource>();

    private static readonly ConcurrentDictionary<string, DynResource> dynamicResourceCache = new ConcurrentDictionary<string, DynResource>();

    /// <summary>
    /// Must run before any text or binary load, since those loads pass the assembly and name stored
    /// here.
    /// </summary>
    public static void Initialize(string nonDynamicAssemblyName)
    {
      if (string.IsNullOrWhiteSpace(nonDynamicAssemblyName))
      {
        throw new ArgumentNullException("resourceAssemblyName");
      }

      nonDynamicResourceAssemblyName = nonDynamicAssemblyName;
      try
      {
        nonDynamicResourceAssembly = Assembly.Load(nonDynamicAssemblyName);
      }
      catch (Exception)
      {
        throw;
      }

      RefreshDynamicCache();
    }

    /// <summary>
    /// Only assemblies already loaded into the current AppDomain are scanned, so ones loaded later
    /// need another call. When two types share a filename, the first one found is kept.
    /// </summary>
    public static void RefreshDynamicCache()
    {
      Log.Write("Refreshing dynamic resource cache...", LogCat.Info);

      // Clear any previous data
      dynamicResourceCache.Clear();

      // Loop through all loaded assemblies, caching any command resources found
      var appDomain = System.AppDomain.CurrentDomain;
      var assemblies = appDomain.GetAssemblies();

      // Loop through all the assemblies in the domain

      foreach (Assembly assembly in assemblies)
      {
        Log.Write("Checking assembly '{0}'...", LogCat.Info, assembly.FullName);

        try
        {
          // Loop through all the types in the assembly...
          Type[] types = assembly.GetTypes();
          foreach (Type type in types)
          {
            try
            {
              // skip obsolete classes
              if (type.GetCustomAttribute<ObsoleteAttribute>() != null)
              {
                continue;
              }
              DResourceAttr dres = type.GetCustomAttribute<DResourceAttr>();

              // skip classes without the resource attribute
              if (dres == null)
              {
                continue;
              }

              // Lowercased to match GetDynamicResource, which makes lookups case insensitive.
              string filename = dres.ToString().ToLower();


              // make sure we havent already got this command
              if (dynamicResourceCache.ContainsKey(filename))
              {
                continue;
              }

              // create the wrapper
              DynResource newResource = new DynResource()
              {
                ObjectType = type,
                ResourceType = dres.Type,
              };
              dynamicResourceCache.TryAdd(filename, newResource);
            }
            catch (Exception ex)
            {
              Log.WriteException("Generic exception processing type '{0}' in assembly '{1}'", ex, type.FullName, assembly.FullName);
            }
          }
        }

        catch (ReflectionTypeLoadException rtle)
        {
          // dont log errors from third party assemblies
          if (assembly.FullName.StartsWith("int64", StringComparison.InvariantCultureIgnoreCase))
          {
            // Load errors are logged only for assemblies whose full name starts with "int64".
            // Errors from all other assemblies are skipped silently.
            Log.WriteException("ReflectionTypeLoadException in assembly '{0}'", rtle, assembly.FullName);
            if (rtle.LoaderExceptions != null)
            {
              foreach (Exception loadException in rtle.LoaderExceptions)
              {
                Log.WriteException(" - Loader exception: ", loadException);
              }
            }
          }
        }
        catch (Exception e)
        {
          if (assembly.FullName.StartsWith("int64", StringComparison.InvariantCultureIgnoreCase))
          {
            Log.WriteException("Exception getting types from assembly '{0}'", e, assembly.FullName);
          }
        }
      }
      Log.Write("Finished refreshing dynamic resource cache.", LogCat.Info);
    }

    public class DynResource { public Type ObjectType; public int ResourceType; }

    // Names the service gives the type masks and kinds, as zentenix.http's ResourceType values
    // (HTML 1, JSON 2, API 4): a page or window is HTML, the web app's own calls JSON.
    public static class ResourceRealm { public const int WebApp = 1 | 2; public const int API = 4; }
    public static class DynResType { public const int UserPage = 1; public const int AdminPage = 1; public const int Json = 2; public const int WebApp = 2; }
    public static class ResourceMimeType { public const int html = 1; public const int json = 2; }
    public static class ResourceVersion { public const int v1_0 = 1; }

    /// <summary>
    /// Returns null when the name is unknown or when the entry's type has bits outside limitToType.
    /// For example, type 1 passes a mask of 3, but type 2 fails a mask of 1.
    /// </summary>
    public static DynResource GetDynamicResource(string filename, int limitToType)
    {
      // case insensitive
      filename = filename.ToLower();

      // ensure requested matches filename case, though sparx files have different case filenames occasionally, because windows.
      if (!dynamicResourceCache.ContainsKey(filename))
      {
        Log.Write("Request for non-existant dynamic resource: {0}, {1}", LogCat.Warn, filename, limitToType);
        return null;
      }

      DynResource toRet = dynamicResourceCache[filename];

      // make sure correct type
      if ((toRet.ResourceType & limitToType) != toRet.ResourceType)
      {
        Log.Write("Request for invalid dynamic resourcetype : {0}, {1} != {2}", LogCat.Warn, filename, limitToType, toRet.ResourceType);
        return null;
      }

      return dynamicResourceCache[filename];
    }

    /// <summary>
    /// Any resource type passes; the caller checks ResourceType itself.
    /// </summary>
    public static DynResource GetDynamicResource(string filename)
    {
      return GetDynamicResource(filename, -1);
    }

    /// <summary>
    /// Loads a text resource using the default resource location.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string LoadTextResource(string filename)
    {
      TextResource resource;
      // Keys are the filename exactly as passed, so a different casing loads and caches a separate
      // copy.
      if (cache.ContainsKey(filename))
      {
        // if the resource is cached, return it (if its the correct type, otherwise cast fails and we fall through)
        resource = cache[filename] as TextResource;
        if (resource != null)
        {
          return resource.ResourceData;
        }
        else
        {
          // invalid resource, remove it and fall through to the load process
          IResource res;
          cache.TryRemove(filename, out res);
          res.Free();
        }
      }

      // otherwise load it

      resource = new TextResource(nonDynamicResourceAssembly, nonDynamicResourceAssemblyName, filename);
      // Throws FileNotFoundException when neither the override folder nor the assembly has the
      // resource, and nothing is cached in that case.
      resource.Load();

      // If another thread added the same key first, TryAdd keeps that entry, and this instance is
      // returned without being cached.
      cache.TryAdd(filename, resource);

      return resource.ResourceData;
    }

    /// <summary>
    /// Loads a binary resource using the default resource location.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static byte[] LoadBinaryResource(string filename)
    {
      BinaryResource resource;
      if (cache.ContainsKey(filename))
      {
        // if the resource is cached, return it (if its the correct type, otherwise cast fails and we fall through)
        resource = cache[filename] as BinaryResource;
        if (resource != null)
        {
          return resource.ResourceData;
        }
        else
        {
          // invalid resource, remove it and fall through to the load process
          IResource res;
          cache.TryRemove(filename, out res);
          res.Free();
        }
      }

      // otherwise load it

      resource = new BinaryResource(nonDynamicResourceAssembly, nonDynamicResourceAssemblyName, filename);
      resource.Load();

      cache.TryAdd(filename, resource);

      return resource.ResourceData;
    }

    /// <summary>
    /// Freed entries stay in the cache and reload on their next access. The logged total counts
    /// every entry, freed or not.
    /// </summary>
    public static void PerformCleanup()
    {
      int cleaned = 0;

      foreach (var kvp in cache)
      {
        if(kvp.Value.FreeIfAged(MaxCachedObjectAge))
        {
          cleaned++;
        }
      }

      Log.Write("Cache cleanup {0}/{1}", LogCat.Important, cleaned, cache.Count);
    }
  }
}
