/*
 * Holds one resource's contents as a string and loads them lazily through ResourceData. That
 * property reloads the data after Free and refreshes the access time used by
 * ResourceObject.FreeIfAged. LoadObject prefers a file with the same name in the override
 * directory, read as text. Otherwise it reads the embedded manifest stream named by
 * assemblyFilename to its end. A missing or unreadable embedded resource surfaces as
 * FileNotFoundException.
 */
using zentenix.log;
using System;
using System.IO;
using System.Reflection;

namespace zentenix.resourcemanager
{
  public class TextResource : ResourceObject
  {
    private string resourceData;

    public string ResourceData
    {
      get
      {
        if (!Loaded)
        {
          LoadObject();
        }
        Touch();

        return resourceData;
      }
    }

    public TextResource(Assembly resourceAssemblyObject, string assemblyName, string resourceFilename)
       : base(resourceAssemblyObject, assemblyName, resourceFilename)
    {
    }

    /// <summary>
    /// Logs every manifest resource name in the assembly, so it can be compared with
    /// assemblyFilename; for example, assemblyName "App" and requested "ui/main.html" give
    /// "App.ui.main.html".
    /// </summary>
    private void DumpResources()
    {
      Log.Write("Dumping accessible resource list:", LogCat.Important);

      string[] resources = resourceAssembly.GetManifestResourceNames();
      if (resources == null || resources.Length == 0)
      {
        Log.Write("  No resources found!", LogCat.Important);
      }
      else
      {
        foreach (string resource in resources)
        {
          Log.Write("  {0}", LogCat.Important, resource);
        }
      }
    }

    protected override void LoadObject()
    {
      Touch();
      // get override directory
      string overrideDir = GetOverrideDir();

      // attempt to load file frm override dir
      if (!string.IsNullOrWhiteSpace(overrideDir))
      {
        string testPath = Path.Combine(overrideDir, this.requestedFilename);
        if (File.Exists(testPath))
        {
          log.Log.Write("Override file found for {0}.", log.LogCat.Important, this.requestedFilename);
          try
          {
            // File.ReadAllText detects the encoding from a byte order mark and otherwise reads
            // UTF-8.
            this.resourceData = File.ReadAllText(testPath);
            this.Loaded = true;
          }
          catch (Exception)
          {
            /* do nothing, we'll load from assembly*/
          }
        }
      }

      if (!this.Loaded)
      {
        try
        {
          // An unknown name yields a null stream, so the StreamReader constructor throws, and the
          // catches below report it as FileNotFoundException.
          using (StreamReader reader = new StreamReader(resourceAssembly.GetManifestResourceStream(this.assemblyFilename)))
          {
            // load the data
            this.resourceData = reader.ReadToEnd();
          }
          this.Loaded = true;
        }
        catch (FileNotFoundException)
        {
          throw;
        }
        catch (NullReferenceException ex)
        {
          // thrown if resource doesn't exist
          throw new FileNotFoundException("Null value for requested resource: '" + this.assemblyFilename + "'", ex);
        }
        catch (Exception ex)
        {
          if (ex.HResult == -2147467261)
          {
            // null resource
            throw new FileNotFoundException("Null value for requested resource: '" + this.assemblyFilename + "'", ex);
          }
          throw new FileNotFoundException("Unable to load resource '" + this.assemblyFilename + "'");
        }
      }
    }

    public override void Free()
    {
      // Clearing Loaded makes the next ResourceData read or Load call read the resource again,
      // checking the override directory first.
      Loaded = false;
      resourceData = null;
      GC.Collect(); // Measurable drop in ram memory after external image deletions...
    }
  }
}
